using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Implemented by the application that is told the arguments of a later launch.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Keeps one running copy per user. The first launch owns a named mutex and listens on a
    /// named pipe; a later launch writes its arguments to that pipe, one a line, and is told to
    /// shut down. The first copy hands them to SignalExternalCommandLineArgs on its UI thread.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string applicationIdentifier = uniqueName + Environment.UserName;
            // The first entry of the command line is the program itself.
            IList<string> args = NativeMethods.CommandLineToArgvW(Environment.CommandLine).Skip(1).ToList();

            bool firstInstance;
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out firstInstance);
            if (firstInstance)
            {
                Thread listenThread = new Thread(ListenForArguments);
                listenThread.IsBackground = true;
                listenThread.Start(applicationIdentifier);
            }
            else
            {
                SignalFirstInstance(applicationIdentifier, args);
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static void SignalFirstInstance(string pipeName, IList<string> args)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    pipe.Connect(5000);
                    StreamWriter writer = new StreamWriter(pipe);
                    foreach (string arg in args)
                        writer.WriteLine(arg);
                    writer.Flush();
                }
            }
            catch (TimeoutException) { }
            catch (IOException) { }
        }

        private static void ListenForArguments(object pipeName)
        {
            while (true)
            {
                // A launch that drops the connection early is skipped, not allowed to end the listener.
                try
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream((string)pipeName, PipeDirection.In))
                    {
                        pipe.WaitForConnection();
                        StreamReader reader = new StreamReader(pipe);
                        List<string> args = new List<string>();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            args.Add(line);
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                    }
                }
                catch (IOException) { }
            }
        }
    }
}
