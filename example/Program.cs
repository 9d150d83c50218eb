/*
 * Registers the in-memory analyzer server, creates an analyzer and prints each new and updated log
 * entry. It then attaches, records every URL given on the command line, stops, saves a text log
 * and prints that file.
 */
using HTTPAnalyzer;
using HttpAnalyzerFFAutoV5;
using Stubs;
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            AnalyzerServer.Register();
            HttpAnalyzerFirefox analyzer = new HttpAnalyzerFirefox();
            ILogEvents_Event events = ComEvents.Of(analyzer);
            events.OnNewEntry += (ILogEntry Entry, ref bool DiscardIt) => Console.WriteLine("new entry: " + Entry);
            events.OnUpdateEntry += Entry => Console.WriteLine("updated entry: " + Entry);
            analyzer.AttachByProfile();
            analyzer.Start();
            // With no arguments nothing is navigated, so the saved log is empty.
            foreach (string url in args)
            {
                analyzer.NavigateAndWait(url, 30);
            }
            analyzer.Stop();
            analyzer.SaveLog("example.log", LogType.Text);
            Console.Write("saved log:\n" + File.ReadAllText("example.log"));
        }
    }
}
