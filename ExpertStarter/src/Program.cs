/*
 * Starts the Windows Forms program: it enables visual styles, turns off compatible text rendering,
 * then runs Form1 until it closes.
 */
using System;
using System.Windows.Forms;

namespace ExpertStarter
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
