/*
 * xUnit tests of the three controls, reaching their internals through small subclasses and
 * reflection. The progress tests drive the animation by invoking the private tick handler directly
 * instead of waiting on a real timer. The tri-state tests check that changes spread both up to the
 * parent and down to the children. The explorer tests build a fresh folder tree under the temp
 * directory, walk to it from the first drive node, and check how its subfolders load, are checked
 * and are refreshed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CircularProgressProject;
using VideoComparerCtrl;
using Xunit;

public class CircularProgressCtrlTests
{
    class Probe : CircularProgressCtrl
    {
        public int CircleSize { get { return GetCircleSize(); } }
        public int Phase { get { return m_nProgressPhase; } }
        /// <summary>
        /// Reads the private "timer" field by name, so renaming that field breaks this probe.
        /// </summary>
        public int TimerInterval { get { return ((Timer)typeof(CircularProgressCtrl).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).Interval; } }
        public void PaintOn(Graphics graphics) { OnPaint(new PaintEventArgs(graphics, ClientRectangle)); }
        /// <summary>
        /// Invokes "timer_Tick" by reflection, so one call advances the animation by exactly one
        /// step, with no wait.
        /// </summary>
        public void Tick() { typeof(CircularProgressCtrl).GetMethod("timer_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, EventArgs.Empty }); }
    }

    [Fact]
    public void IntervalDotSizeAndPhaseFollowTheSettings()
    {
        using (Probe ctrl = new Probe())
        {
            ctrl.ProgressInterval = 1200;
            ctrl.CircleCount = 8;
            // The interval is one turn divided by the dot count: 1200 / 8 = 150 ms.
            Assert.Equal(150, ctrl.TimerInterval);
            Assert.True(ctrl.CircleSize > 0);
            ctrl.CircleCount = 3;
            // With three dots the control gives a dot size of zero.
            Assert.Equal(0, ctrl.CircleSize);

            ctrl.CircleCount = 4;
            int start = ctrl.Phase;
            ctrl.Tick();
            // Each tick moves the phase forward by one, wrapping modulo the dot count.
            Assert.Equal((start + 1) % 4, ctrl.Phase);
            for (int i = 0; i < 3; i++)
            {
                ctrl.Tick();
            }
            // One plus three ticks makes four steps, a full turn with four dots, so the phase
            // returns to where it started.
            Assert.Equal(start, ctrl.Phase);

            // A turn shorter than the dot count still gets a timer interval.
            ctrl.CircleCount = 10;
            ctrl.ProgressInterval = 5;
            // 5 / 10 is 0 in integer division, and the control raises the interval to 1.
            Assert.Equal(1, ctrl.TimerInterval);

            // Fewer dots while the phase stands past the new count still paint.
            while (ctrl.Phase != 8)
            {
                ctrl.Tick();
            }
            // The phase is still 8, past the last index of the new five-dot count, so painting
            // must cope with an out-of-range phase.
            ctrl.CircleCount = 5;
            using (Bitmap bitmap = new Bitmap(ctrl.Width, ctrl.Height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                ctrl.PaintOn(graphics);
            }
        }
    }
}

public class TreeView3StatesTests
{
    static TreeNode Node(string text)
    {
        // Every node needs a TreeNodeTag, because State casts Tag to read the tri-state value.
        TreeNode node = new TreeNode(text);
        node.Tag = new TreeNodeTag();
        return node;
    }

    static CheckState State(TreeNode node)
    {
        return ((TreeNodeTag)node.Tag).CheckedState;
    }

    [Fact]
    public void ChildrenSetTheParentStateAndAParentSetsItsChildren()
    {
        using (TreeView3States tree = new TreeView3States())
        {
            TreeNode root = Node("root");
            TreeNode first = Node("first");
            TreeNode second = Node("second");
            root.Nodes.Add(first);
            root.Nodes.Add(second);
            tree.Nodes.Add(root);

            first.Checked = true;
            // One of two children checked leaves the parent indeterminate.
            Assert.Equal(CheckState.Indeterminate, State(root));
            second.Checked = true;
            Assert.Equal(CheckState.Checked, State(root));
            Assert.True(root.Checked);
            first.Checked = false;
            Assert.Equal(CheckState.Indeterminate, State(root));
            second.Checked = false;
            Assert.Equal(CheckState.Unchecked, State(root));

            // Checking a parent pushes the checked state down to every child.
            root.Checked = true;
            Assert.True(first.Checked && second.Checked);
            Assert.Equal(CheckState.Checked, State(first));
            Assert.Equal(CheckState.Checked, State(second));
        }
    }
}

public class ExplorerExCtrlTests : IDisposable
{
    class Explorer : ExplorerExCtrl
    {
        public void PressF5() { OnKeyDown(new KeyEventArgs(Keys.F5)); }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named folder
    /// tree.
    /// </summary>
    readonly string top = Path.Combine(Path.GetTempPath(), "tree" + Guid.NewGuid().ToString("N"));

    public ExplorerExCtrlTests()
    {
        // The leading dot is what marks ".hidden" as hidden here.
        foreach (string folder in new[] { "b", "a/a1", "a/a2", "c", ".hidden" })
        {
            Directory.CreateDirectory(Path.Combine(top, folder));
        }
    }

    public void Dispose()
    {
        Directory.Delete(top, true);
    }

    static string PathOf(TreeNode node)
    {
        // Each node's Tag carries the folder's full path in PrimaryText.
        return ((NativeResourceHolder)node.Tag).PrimaryText;
    }

    // Walks from the drive that holds path down to it, expanding each node on the way.
    static TreeNode Find(ExplorerExCtrl tree, string path)
    {
        // Starts two levels below the root and picks the child whose path is the longest prefix of
        // the target.
        TreeNode node = tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>()
            .Where(n => path.StartsWith(PathOf(n))).OrderBy(n => PathOf(n).Length).Last();
        while (PathOf(node) != path)
        {
            node.Expand();
            // Appending "/" keeps a folder like "a" from matching a sibling that merely starts
            // with the same letters; Single throws if the path is missing.
            node = node.Nodes.Cast<TreeNode>().Single(n => path == PathOf(n) || path.StartsWith(PathOf(n) + "/"));
        }
        // The final Expand loads the target's own subfolders for Children to read.
        node.Expand();
        return node;
    }

    static string[] Children(TreeNode node)
    {
        return node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
    }

    [Fact]
    public void ExpandingLoadsTheSubfoldersSortedAndHiddenOnesOnlyWhenAsked()
    {
        using (ExplorerExCtrl tree = new ExplorerExCtrl())
        {
            Assert.True(tree.IsInit());
            // The subfolders come back sorted, and ".hidden" is left out by default.
            Assert.Equal(new[] { "a", "b", "c" }, Children(Find(tree, top)));
        }
        using (ExplorerExCtrl tree = new ExplorerExCtrl())
        {
            tree.ScanHiddenFolder = true;
            Assert.Equal(new[] { ".hidden", "a", "b", "c" }, Children(Find(tree, top)));
        }
    }

    [Fact]
    public void CheckedFoldersAreReturnedAndACheckedParentStandsForItsChildren()
    {
        using (ExplorerExCtrl tree = new ExplorerExCtrl())
        {
            Find(tree, Path.Combine(top, "a", "a1")).Checked = true;
            Find(tree, Path.Combine(top, "c")).Checked = true;
            Assert.Equal(new[] { Path.Combine(top, "a", "a1"), Path.Combine(top, "c") }, tree.GetCheckedDirectories().OrderBy(s => s));

            Find(tree, Path.Combine(top, "a")).Checked = true;
            // Once "a" is checked, "a1" is no longer listed separately; the parent stands in for
            // it.
            Assert.Equal(new[] { Path.Combine(top, "a"), Path.Combine(top, "c") }, tree.GetCheckedDirectories().OrderBy(s => s));
        }
    }

    [Fact]
    public void F5ShowsAddedAndRemovedFolders()
    {
        using (Explorer tree = new Explorer())
        {
            TreeNode node = Find(tree, top);
            Directory.CreateDirectory(Path.Combine(top, "d"));
            Directory.Delete(Path.Combine(top, "b"));
            // F5 rereads expanded folders from disk, so "d" appears and "b" disappears.
            tree.PressF5();
            Assert.Equal(new[] { "a", "c", "d" }, Children(node));
        }
    }
}
