/*
 * Keeps the app to a single instance. A start first tries to connect to the local pipe named
 * LorlaTro and returns if an earlier instance answers within 200 ms. Otherwise it builds the main
 * form and starts a listener that serves that pipe in a loop, posting each connection to the UI
 * thread to show the window. Only then does it run the message loop.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace LorlaTro
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "LorlaTro", PipeDirection.Out))
                {
                    pipe.Connect(200); // The running instance brings its window back
                    return;
                }
            }
            catch (TimeoutException)
            {
            }

            MainForm mainForm = new MainForm();
            Thread listener = new Thread(() =>
            {
                while (true)
                {
                    // Each pass makes a new server stream because one stream accepts one client;
                    // disposing it frees the pipe name for the next pass.
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream("LorlaTro", PipeDirection.In))
                    {
                        pipe.WaitForConnection();
                        mainForm.BeginInvoke((MethodInvoker)MainForm.ShowMainFormFromAnotherInstance);
                    }
                }
            });
            // Background, so a listener blocked in WaitForConnection does not keep the process
            // alive after the form's loop ends.
            listener.IsBackground = true;
            listener.Start();
            Application.Run(mainForm);
        }
    }
}
