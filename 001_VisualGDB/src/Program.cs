/*
 * Forwards command-line arguments unchanged to VisualGDB.EntryPoint.Main, with the main thread
 * marked STA.
 */
using System;

internal class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        VisualGDB.EntryPoint.Main(args);
    }
}
