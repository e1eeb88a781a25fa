// Example of CircularProgressProject.dll: the four controls in one window; the checked folders
// are printed when it closes. An optional argument closes it after that many seconds.
using System;
using System.Drawing;
using System.Windows.Forms;
using CircularProgressProject;
using VideoComparerCtrl;
using VideoComparerExplorer;

class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Form form = new Form { Text = "Controls", Size = new Size(900, 500) };
        CircularProgressCtrl progress = new CircularProgressCtrl { Location = new Point(10, 10), EnableProgress = true };
        TreeView3States tree = new TreeView3States { Location = new Point(10, 130), Size = new Size(200, 300) };
        // Nodes.Add returns the new "Videos" node, so the two children are added beneath it, and
        // ExpandAll shows them at once.
        tree.Nodes.Add("Videos").Nodes.AddRange(new[] { new TreeNode("Films"), new TreeNode("Series") });
        tree.ExpandAll();
        ExplorerExCtrl explorer = new ExplorerExCtrl { Location = new Point(220, 10), Size = new Size(400, 420) };
        ExplorerCtrl explorerCtrl = new ExplorerCtrl { Location = new Point(630, 10), Size = new Size(240, 420), BorderStyle = BorderStyle.FixedSingle };
        form.Controls.AddRange(new Control[] { progress, tree, explorer, explorerCtrl });
        // The list is printed in FormClosing, while the controls still exist; this happens both
        // when the user closes the window and when the timer does.
        form.FormClosing += (sender, e) => Console.WriteLine("Checked folders: {0}", string.Join(", ", explorer.GetCheckedDirectories()));
        if (args.Length > 0)
        {
            // The argument is in seconds, so 3 gives 3000 ms; a non-numeric argument makes
            // int.Parse throw before the window opens.
            Timer close = new Timer { Interval = int.Parse(args[0]) * 1000 };
            // A Windows Forms timer ticks on the UI thread, so Close runs on the thread that owns
            // the form.
            close.Tick += (sender, e) => form.Close();
            close.Start();
        }
        // Blocks until the form is closed.
        Application.Run(form);
    }
}
