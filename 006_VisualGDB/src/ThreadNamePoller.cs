/*
 * Polls, on its own thread, the names of all threads of one process on an Android device by
 * running shell commands through adb. Each result is published as a new thread-id-to-name
 * dictionary in ThreadNames. The property is null before the first successful poll and after a
 * poll that threw. Each poll swaps in a whole new dictionary instead of editing the old one.
 * Dispose signals the stop event, which the loop checks between polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VisualGDBExtensibility;

internal class ThreadNamePoller : IDisposable
{
    private Dictionary<int, string> threadNames;

    public Dictionary<int, string> ThreadNames
    {
        get
        {
            return this.threadNames;
        }
    }

    private int processId;

    /// <summary>
    /// Serves both as the pause between polls and as the stop signal, so Dispose wakes a sleeping
    /// poller at once.
    /// </summary>
    private ManualResetEvent stopEvent = new ManualResetEvent(false);

    public ThreadNamePoller(int processId)
    {
        this.processId = processId;
        // The thread is started here and no reference to it is kept; it ends only through Dispose
        // or repeated adb failures.
        new Thread(new ThreadStart(this.PollThreadNames)).Start();
    }

    private void PollThreadNames()
    {
        try
        {
            string text = AndroidSdkTools.AdbPath;
            int sleepTimeout = HostHelpers.AppServices.AppSettings.Android.Tweaking.ThreadNamePollPeriod;
            int num = 0;
            bool flag = false;
            do
            {
                try
                {
                    // Prints one tid=name line per entry of /proc/<pid>/task, with the name read
                    // from that thread's comm file.
                    string arguments = string.Format("shell \"sh -c 'for thr in `ls /proc/{0}/task`; do echo $thr=`cat /proc/{0}/task/$thr/comm`; done'\"", this.processId);
                    ProcessRunner processLauncher = new ProcessRunner(text, arguments, Path.GetDirectoryName(text), null, null, false);
                    List<string> source = processLauncher.GetResult(true, false);
                    if (source == null)
                    {
                        // A null result counts as a failure. continue jumps to the loop test
                        // without waiting, so the command is retried at once, and the fourth
                        // failure in a row (num 0, 1, 2, then 3) ends the thread.
                        if (num++ >= 3)
                        {
                            return;
                        }
                        continue;
                    }
                    num = 0;
                    Dictionary<int, string> dictionary = new Dictionary<int, string>();
                    int num2 = 0;
                    foreach (string current in source)
                    {
                        int num3 = current.IndexOf('=');
                        int pid = 0;
                        if (num3 != -1 && int.TryParse(current.Substring(0, num3), out pid))
                        {
                            string text2 = current.Substring(num3 + 1);
                            dictionary[pid] = text2;
                            if (text2 != "")
                            {
                                num2++;
                            }
                        }
                    }
                    // When no line carried a name (every comm read came back empty, or there was
                    // no output), each thread's stat file is read instead. There the name sits
                    // between " (" and ") ", so "1234 (RenderThread) S ..." maps 1234 to
                    // RenderThread.
                    if (num2 == 0)
                    {
                        arguments = string.Format("shell \"sh -c 'for thr in `ls /proc/{0}/task`; do echo `cat /proc/{0}/task/$thr/stat`; done'\"", this.processId);
                        processLauncher = new ProcessRunner(text, arguments, Path.GetDirectoryName(text), null, null, false);
                        source = processLauncher.GetResult(true, false);
                        if (source != null)
                        {
                            foreach (string current2 in source)
                            {
                                int num4 = current2.IndexOf(" (");
                                int pid = 0;
                                if (num4 != -1 && int.TryParse(current2.Substring(0, num4), out pid))
                                {
                                    int num5 = current2.IndexOf(") ", num4);
                                    if (num5 != -1)
                                    {
                                        string value = current2.Substring(num4 + 2, num5 - num4 - 2);
                                        dictionary[pid] = value;
                                    }
                                }
                            }
                        }
                    }
                    this.threadNames = dictionary;
                }
                catch
                {
                    this.threadNames = null;
                }
                
                flag = this.stopEvent.WaitOne(sleepTimeout, false);
            }
            while (!flag);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only signals the loop and does not wait for the thread, so a poll already running completes
    /// before the loop stops.
    /// </summary>
    public void Dispose()
    {
        this.stopEvent.Set();
    }
}
