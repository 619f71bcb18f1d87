/*
 * Starts the form on the loopback port given as the first argument, or 2908 if none is given or it
 * can't be parsed, and shows a message instead when the port can't be bound.
 */
using System;
using System.Windows.Forms;

namespace SagePandoraPlayer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int nPort = 2908;
            if (args.Length > 0)
                try
                {
                    nPort = int.Parse(args[0]);
                }
                catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm frm = new MainForm(nPort);
            // StartListening fails when the port is already bound, which is taken to mean another
            // instance is running.
            if (frm.StartListening())
                Application.Run(frm);
            else
            {
                MessageBox.Show("Pandora Player for SageTV is already running.");
                Application.Exit();
            }
        }
    }
}
