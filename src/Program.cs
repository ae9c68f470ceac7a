using System;
using System.Linq;
using System.Windows.Forms;

namespace CalmeNix
{
    internal static class Program
    {
        /// <summary>
        /// The main application starts the updater with the path of the startup instruction file.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(CreateForm(args.FirstOrDefault()));
        }

        internal static UpdaterForm CreateForm(string instructionPath)
        {
            var form = new UpdaterForm();
            form.Shown += async (sender, e) => await new UpdateRunner(form).RunAsync(instructionPath);
            return form;
        }
    }
}
