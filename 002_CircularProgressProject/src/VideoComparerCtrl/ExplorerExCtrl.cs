/*
 * Shows the local folder hierarchy as a check-box tree with a fixed Desktop, Computer and
 * ready-drive top, loads each folder's subfolders only when needed, and returns the checked
 * selection as folder paths. Each real node carries a NativeResourceHolder tag with its full path,
 * whether it may have subfolders (IsActive) and whether its children have been read (IsEnabled).
 * UpdateNode is the one routine that reads the disk and fills or prunes a level. It runs on first
 * expansion, on checking an unloaded node, and on F5. GetCheckedDirectories walks the three check
 * states and stops at each checked folder. Node tags and the unmanaged path buffers are freed
 * through Dispose, which calls ReleaseShellCOM and so Release.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace VideoComparerCtrl
{
    unsafe public partial class ExplorerExCtrl : TreeView3States
    {
        protected void* m_pDesktop;
        protected void* m_pShellMalloc;

        /// <summary>
        /// Becomes true only once the constructor has built the Desktop, Computer and drive levels,
        /// and false again after ReleaseShellCOM; IsInit reports it.
        /// </summary>
        protected bool m_bIsInit;
        /// <summary>
        /// Read by GetSubFolders at each scan, so a change affects only levels read afterwards, or
        /// every loaded level on the next F5 refresh, which also drops folders that are now
        /// filtered out.
        /// </summary>
        protected bool m_bScanHiddenFolder;

        /// <summary>
        /// Registration id for shell change notifications; zero means none is held, and Release
        /// deregisters a nonzero id and then resets it to zero.
        /// </summary>
        protected uint m_ulSHChangeNotifyRegister;
        
        /// <summary>
        /// Both path fields point to unmanaged blocks of 66000 bytes from AllocHGlobal, start as
        /// empty null-terminated strings, and are freed and then nulled in ReleaseShellCOM.
        /// </summary>
        protected char* m_sPathPrevious;
        protected char* m_sPathNew;

        protected IntPtr m_lphimlLarge;
        protected IntPtr m_lphimlSmall;

        #region DllImport

        
        /// <summary>
        /// Used by AddIcon to free the native handle of an icon it is given when an image with the
        /// same key already exists.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool DestroyIcon(IntPtr hIcon);
        
        
        /// <summary>
        /// Imported by ordinal rather than by name, as are the other shell32 entries marked with a
        /// number sign.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "#71")]
        static extern bool Shell_GetImageLists(
              ref IntPtr phimlLarge,
              ref IntPtr phimlSmall);
        
        
        [DllImport("shell32.dll", EntryPoint = "#2", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint SHChangeNotifyRegister(
               IntPtr hwnd,
               int fSources,
               int fEvents,
               uint wMsg,
               int cEntries,
               ShellChangeEntry* pshcne);

        
        [DllImport("shell32.dll", EntryPoint = "#4", CharSet = CharSet.Auto)]
        static extern bool SHChangeNotifyDeregister(uint ulID);

        
        [DllImport("comctl32.dll", SetLastError = true)]
        static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);

        
        [DllImport("Shell32.dll", EntryPoint = "#660")]
        static extern bool EnableFileChangeNotifications(
              bool p0);
        #endregion

        // Constructor
        public ExplorerExCtrl()
        {
            char* pCharter;

            m_pDesktop = null;

            m_pShellMalloc = null;

            m_bIsInit = false;
            m_bScanHiddenFolder = false;

            m_ulSHChangeNotifyRegister = 0;

            // AllocHGlobal throws on failure instead of returning null, so both pointers are valid
            // once the constructor finishes, and this control owns them until ReleaseShellCOM.
            pCharter = (char*)Marshal.AllocHGlobal(66000);
            m_sPathPrevious = pCharter;
            *m_sPathPrevious = '\0';

            pCharter = (char*)Marshal.AllocHGlobal(66000);
            m_sPathNew = pCharter;
            *m_sPathNew = '\0';

            m_lphimlLarge = IntPtr.Zero;
            m_lphimlSmall = IntPtr.Zero;

            // The root: Desktop, then Computer, then the drives, all with a blank icon so the
            // check boxes can be drawn.
            ImageListIcon = new ImageList();
            // The list is new, so this adds the blank icon under key "0" at index 0, which is the
            // IconIndex CreateNode gives every node.
            if (!IsIconExisting(0))
            {
                AddIcon(0, Icon.FromHandle(new Bitmap(16, 16).GetHicon()));
            }
            // The root stores the text "Desktop" as its path and is active, so it starts with a
            // placeholder child.
            Nodes.Add(CreateNode("Desktop", "Desktop", true));
            // Loads the Desktop level, replacing its placeholder with the single Computer node.
            // The next call fills Computer with the ready drives, such as "C:\\", each one active
            // only if it has visible subfolders.
            UpdateNode(Nodes[0], false, true, false);
            UpdateNode(Nodes[0].Nodes[0], false, true, false);
            // Both top nodes are already marked loaded, so these expansions go through
            // OnBeforeExpand without reading the disk again.
            Nodes[0].Expand();
            Nodes[0].Nodes[0].Expand();
            m_bIsInit = true;
        }

        // Function:   GetCheckedDirectories
        // Returns:    The checked folders; a checked folder stands for its whole subtree
        public string[] GetCheckedDirectories()
        {
            // Starts with room for 64 entries. InternalEnumDirectories grows the array and raises
            // the count through the pointer, and the resize trims the unused slots, so an empty
            // selection yields an empty array.
            string[] pDirectories = new string[64];
            int nDirectoriesCount = 0;

            InternalEnumDirectories(Nodes, ref pDirectories, &nDirectoriesCount);
            Array.Resize(ref pDirectories, nDirectoriesCount);
            return pDirectories;
        }

        // Function:   IsInit
        // Returns:    Returns true if the Shell COM was initialiazed
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsInit()
        {
            return m_bIsInit;
        }

        // Function:   put_ScanHiddenFolder
        // Desc:       Determinates if the tree has to scan/display the hidden folders (and files)

        public bool ScanHiddenFolder
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_bScanHiddenFolder; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_bScanHiddenFolder = value; }
        }

        /// <summary>
        /// Loads a node's subfolders on its first expansion, before the base control shows them, so
        /// real children replace the placeholder; loaded nodes and untagged nodes go straight to
        /// the base.
        /// </summary>
        protected override void OnBeforeExpand(TreeViewCancelEventArgs treeViewCancelEventArgs)
        {
            NativeResourceHolder pItemData = null;
            Cursor cursor = null;

            if (treeViewCancelEventArgs != null && treeViewCancelEventArgs.Node != null && treeViewCancelEventArgs.Node.Tag != null)
            {
                // We search for sub-folder
                pItemData = (NativeResourceHolder)treeViewCancelEventArgs.Node.Tag;

                if (!pItemData.IsEnabled)
                {
                    cursor = this.Cursor;
                    this.Cursor = Cursors.WaitCursor;

                    UpdateNode(treeViewCancelEventArgs.Node, false, true, false);
                   
                    this.Cursor = cursor;
                }
            }

            base.OnBeforeExpand(treeViewCancelEventArgs);
        }

        /// <summary>
        /// When an unloaded node that may have subfolders becomes checked, reads its subfolder
        /// level at once so the node has real children instead of a placeholder. Unchecking, or
        /// checking a loaded or childless node, reads nothing.
        /// </summary>
        protected override void OnAfterCheck(TreeViewEventArgs treeViewEventArgs)
        {
            NativeResourceHolder pItemData = null;
            Cursor cursor = null;

            if (treeViewEventArgs != null && treeViewEventArgs.Node != null && treeViewEventArgs.Node.Tag != null)
            {
                // We search for sub-folder

                if (treeViewEventArgs.Node.Checked)
                {
                    pItemData = (NativeResourceHolder)treeViewEventArgs.Node.Tag;

                    if (!pItemData.IsEnabled)
                    {
                        if (pItemData.IsActive)
                        {
                            cursor = this.Cursor;
                            this.Cursor = Cursors.WaitCursor;

                            UpdateNode(treeViewEventArgs.Node, false, true, false);

                            this.Cursor = cursor;
                        }
                    }
                }
            }

            base.OnAfterCheck(treeViewEventArgs);
        }

        /// <summary>
        /// F5 refreshes from the root. Because bLoad is false, only levels already read are scanned
        /// again, and unopened folders keep their placeholders.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs keyEventArgs)
        {
            Cursor cursor = null;
            if (keyEventArgs != null)
            {
                if (keyEventArgs.KeyCode == Keys.F5)
                {
                    if (Nodes.Count > 0)
                    {
                        cursor = this.Cursor;
                        this.Cursor = Cursors.WaitCursor;

                        UpdateNode(Nodes[0], false, false, true);

                        this.Cursor = cursor;
                    }
                }
            }

            base.OnKeyDown(keyEventArgs);
        }

        // Function:   UpdateNode
        // Desc:       bLoad reads one level of subfolders under pNode if it is not loaded yet;
        //             bRefresh reads again every loaded level below pNode, keeping the order and
        //             dropping what vanished. bReserved is false in every caller.
        protected void UpdateNode(TreeNode pNode, bool bReserved, bool bLoad, bool bRefresh)
        {
            NativeResourceHolder pItemData = (NativeResourceHolder)pNode.Tag;
            bool bAlreadyExisting;
            int nInsertIndex = 0;

            // Placeholder children have no tag, so recursion into them during a refresh stops
            // here.
            if (pItemData == null)
            {
                return;
            }

            // Scans on a first load of an unloaded node or on a refresh of a loaded one; a refresh
            // of an unloaded node skips the scan and only recurses into its children.
            if ((bLoad && !pItemData.IsEnabled) || (bRefresh && pItemData.IsEnabled))
            {
                string[] arstrPath;
                // The node's level picks the source: level 0 gets the fixed Computer entry, level
                // 1 the ready drives, and deeper levels the subfolders of the node's stored path.
                if (pNode.Level == 0)
                {
                    arstrPath = new string[] { "Computer" };
                }
                else if (pNode.Level == 1)
                {
                    // Drives that are not ready are left out; names come from DriveInfo.Name, such
                    // as "C:\\".
                    arstrPath = Array.ConvertAll(Array.FindAll(System.IO.DriveInfo.GetDrives(), d => d.IsReady), d => d.Name);
                }
                else
                {
                    arstrPath = GetSubFolders(pItemData.PrimaryText);
                }

                if (!pItemData.IsEnabled)
                {
                    // Drops the placeholder that lets a node be expanded before it is loaded.
                    ClearEmptyNodes(pNode.Nodes);
                }

                // Walks backwards so that removing a child doesn't shift the ones not yet visited.
                // A child is dropped, and its whole subtree's tags disposed, when its path is
                // missing from the fresh list, matched by exact, case-sensitive equality.
                for (int nIndex = pNode.Nodes.Count - 1; nIndex >= 0; --nIndex)
                {
                    TreeNode pChild = pNode.Nodes[nIndex];
                    NativeResourceHolder pChildData = (NativeResourceHolder)pChild.Tag;
                    if (Array.IndexOf(arstrPath, pChildData.PrimaryText) < 0)
                    {
                        ReleaseNodes(pChild.Nodes);
                        pChildData.Dispose();
                        pChild.Remove();
                    }
                }

                // Paths already present stay where they are. New ones go in at the sorted position
                // GetNodeInsertPos finds, so "C:\\B" added among "C:\\A" and "C:\\C" lands at
                // index 1.
                foreach (string strPath in arstrPath)
                {
                    GetNodeInsertPos(pNode, strPath, &bAlreadyExisting, &nInsertIndex);
                    if (!bAlreadyExisting)
                    {
                        // The level test is on the parent: drives and Computer show their whole
                        // path, and deeper folders only the last part, so "C:\\Data\\Music" shows
                        // "Music".
                        string strText = (pNode.Level < 2) ? strPath : System.IO.Path.GetFileName(strPath);
                        // Children of Desktop are always expandable; any other new folder is read
                        // once more here and gets a placeholder only if it has visible subfolders.
                        pNode.Nodes.Insert(nInsertIndex, CreateNode(strPath, strText, pNode.Level < 1 || GetSubFolders(strPath).Length > 0));
                    }
                }

                pItemData.IsEnabled = true;
            }

            // Recursion comes after this level is updated, so children removed above are never
            // visited.
            if (bRefresh)
            {
                foreach (TreeNode pChild in pNode.Nodes)
                {
                    UpdateNode(pChild, bReserved, false, true);
                }
            }
        }

        // Function:   CreateNode
        // Desc:       A node tagged with its path; an active node gets a placeholder child so it
        //             can be expanded
        protected TreeNode CreateNode(string strPath, string strText, bool bActive)
        {
            NativeResourceHolder pItemData = new NativeResourceHolder();
            pItemData.PrimaryText = strPath;
            pItemData.IsActive = bActive;
            // Index 0 is the blank icon the constructor adds.
            pItemData.IconIndex = 0;

            TreeNode pNode = new TreeNode(strText);
            pNode.Tag = pItemData;
            if (bActive)
            {
                // The placeholder has no tag, which UpdateNode, ReleaseNodes, GetNodeInsertPos and
                // SearchNodeWithPath use to tell it from a real folder.
                pNode.Nodes.Add(new TreeNode());
            }
            UpdateState(pNode);
            return pNode;
        }

        // Function:   GetSubFolders
        // Returns:    The subfolders of strPath, hidden ones only with ScanHiddenFolder; none when
        //             the folder can't be read
        protected string[] GetSubFolders(string strPath)
        {
            try
            {
                // Directory.GetDirectories returns full paths. If reading the folder, or the
                // attributes of any one subfolder, throws, the catch returns an empty list for the
                // whole folder.
                return Array.FindAll(System.IO.Directory.GetDirectories(strPath),
                    s => m_bScanHiddenFolder || (System.IO.File.GetAttributes(s) & System.IO.FileAttributes.Hidden) == 0);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        // Function:   ReleaseNodes
        // Desc:       Disposes the tag of every node below the collection
        protected void ReleaseNodes(TreeNodeCollection pNodeCollection)
        {
            // Goes depth first, children before their parent. Nodes stay in the tree, only their
            // tags are disposed, and untagged placeholders are skipped.
            foreach (TreeNode pNode in pNodeCollection)
            {
                ReleaseNodes(pNode.Nodes);
                NativeResourceHolder pItemData = (NativeResourceHolder)pNode.Tag;
                if (pItemData != null)
                {
                    pItemData.Dispose();
                }
            }
        }

        // Function:   ReleaseShellCOM
        // Desc:       Releases the nodes and frees the two path buffers
        protected void ReleaseShellCOM()
        {
            // Release deregisters notifications and disposes every node tag before the buffers are
            // freed.
            Release();

            if (m_sPathPrevious != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_sPathPrevious);
            }
            // Nulling the pointers makes a second call skip FreeHGlobal.
            m_sPathPrevious = null;

            if (m_sPathNew != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_sPathNew);
            }
            m_sPathNew = null;

            m_bIsInit = false;
        }

        /// <summary>
        /// Collects paths depth first. A checked node at level 2 or deeper, a drive or folder, is
        /// added and its subtree skipped; checked Desktop or Computer nodes and indeterminate nodes
        /// at any level are only descended. For example, with C:\\ checked and D:\\Data checked
        /// under an indeterminate D:\\, the result is { "C:\\", "D:\\Data" }.
        /// </summary>
        protected void InternalEnumDirectories(TreeNodeCollection pNodeCollection, ref string[] pDirectories, int* nDirectoriesCount)
        {
            NativeResourceHolder pItemData;
            TreeNode pNode;

            pNode = null;
            pItemData = null;

            foreach (TreeNode nodeIt in pNodeCollection)
            {
                pNode = nodeIt;

                pItemData = (NativeResourceHolder)pNode.Tag;
                if (pItemData != null)
                {
                    if (pItemData.CheckedState == CheckState.Checked)
                    {
                        if (pNode.Level < 2)
                        {
                            this.InternalEnumDirectories(pNode.Nodes, ref pDirectories, nDirectoriesCount);
                        }
                        else if (pItemData.PrimaryText != null && pItemData.PrimaryText.Length > 0)
                        {
                            pDirectories[*nDirectoriesCount] = pItemData.PrimaryText;

                            *nDirectoriesCount = *nDirectoriesCount + 1;

                            // Growing as soon as the count reaches the length keeps a free slot
                            // for the next write; the array grows 64 entries at a time.
                            if (*nDirectoriesCount >= pDirectories.Length)
                            {
                                Array.Resize(ref pDirectories, pDirectories.Length + 64);
                            }
                        }
                    }
                    else if (pItemData.CheckedState == CheckState.Indeterminate)
                    {
                        this.InternalEnumDirectories(pNode.Nodes, ref pDirectories, nDirectoriesCount);
                    }
                }
            }
        }
       
        /// <summary>
        /// Keys icons by the decimal text of nSystemIcon, so each index is stored once. A repeated
        /// index returns the existing image index and destroys the passed icon's handle. A new icon
        /// lands at the current Count, 0 on an empty list. A negative index adds the icon without a
        /// key, and a null icon with no match returns 0.
        /// </summary>
        protected int AddIcon(int nSystemIcon, Icon pIcon)
        {
            string strBuf = null;
            int nImageIndex = 0;
            int nFindImageIndex = -1;

            strBuf = "";
            if (nSystemIcon >= 0)
            {
                strBuf = string.Format("{0}", nSystemIcon);
                nFindImageIndex = ImageListIcon.Images.IndexOfKey(strBuf);
            }

            if(nFindImageIndex >= 0)
            {
                nImageIndex = nFindImageIndex;

                if(pIcon != null)
                {
                    DestroyIcon(pIcon.Handle);
                }
            }
            else
            {
                nImageIndex = ImageListIcon.Images.Count;

                if(pIcon != null)
                {
                    if(strBuf.Length > 0)
                    {
                        ImageListIcon.Images.Add(strBuf, pIcon);
                    }
                    else
                    {
                        ImageListIcon.Images.Add(pIcon);
                    }
                }
                else
                {
                    return 0;
                }                
            }

            return nImageIndex;
        }

        /// <summary>
        /// Resetting the id to zero after deregistering keeps a repeated call from deregistering
        /// again.
        /// </summary>
        protected void Release()
        {
            if(m_ulSHChangeNotifyRegister != 0)
            {
                SHChangeNotifyDeregister(m_ulSHChangeNotifyRegister);
            }
            m_ulSHChangeNotifyRegister = 0;

            this.ReleaseNodes(Nodes);
        }

        /// <summary>
        /// Disposes the tags of the direct children only, then empties the collection. UpdateNode
        /// calls it only on an unloaded node, whose only child is the untagged placeholder.
        /// </summary>
        protected void ClearEmptyNodes(TreeNodeCollection pNodeCollection)
        {
            NativeResourceHolder pItemData = null;
            
            foreach(TreeNode pNodeIt in pNodeCollection)
            {
                pItemData = (NativeResourceHolder)pNodeIt.Tag;
                if(pItemData != null)
                {
                    pItemData.Dispose();
                }
            }

            pNodeCollection.Clear();
        }

        /// <summary>
        /// Finds the loaded node whose stored path equals strPath exactly. It checks the direct
        /// children first, then searches inside each tagged child in order, and returns the first
        /// hit or null. Folders not loaded yet are never searched.
        /// </summary>
        protected TreeNode SearchNodeWithPath(TreeNode pNode, string strPath)
        {
            int nIndex;

            TreeNode pItemNode = null;
            TreeNode pFindedNode = null;

            NativeResourceHolder pParentItemData = null;

            for (nIndex = 0; nIndex < pNode.Nodes.Count; ++nIndex)
            {
                pItemNode = pNode.Nodes[nIndex];

                if (pItemNode != null)
                {
                    pParentItemData = (NativeResourceHolder)pItemNode.Tag;

                    if (pParentItemData != null && pParentItemData.PrimaryText != null && pParentItemData.PrimaryText == strPath)
                    {
                        return pItemNode;
                    }
                }
            }

            for (nIndex = 0; nIndex < pNode.Nodes.Count; ++nIndex)
            {
                pItemNode = pNode.Nodes[nIndex];

                if (pItemNode != null)
                {
                    pParentItemData = (NativeResourceHolder)pItemNode.Tag;
                    if(pParentItemData != null)
                    {
                        pFindedNode = this.SearchNodeWithPath(pItemNode, strPath);
                        if(pFindedNode != null)
                        {
                            return pFindedNode;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Cuts the path at its last backslash and ignores a trailing one, so "C:\\Data\\Music\\"
        /// gives "C:\\Data". When that backslash is the first one, the root separator is kept, so
        /// "C:\\Data" gives "C:\\". "C:\\" has no earlier backslash and gives null.
        /// </summary>
        protected string GetDirectoryParent(string strDirectory)
        {
            if(strDirectory == null)
            {
                return null;
            }

            int nPosStart = strDirectory.IndexOf("\\");
            int nPos = strDirectory.LastIndexOf("\\", strDirectory.Length - 2);

            if(nPos >= 0)
            {
                if(nPos == nPosStart)
                {
                    nPos = Math.Min(nPos + 1, strDirectory.Length);
                }

                return strDirectory.Substring(0, nPos);
            }

            return null;
        }

        /// <summary>
        /// The first pass looks for a child with an equal path and, on a match, sets
        /// bAlreadyExisting with nInsertIndex at it. Otherwise the second pass stops at the first
        /// child whose path sorts after strPath, or leaves Count, which appends. Comparison is
        /// culture-aware, and untagged children are skipped.
        /// </summary>
        protected void GetNodeInsertPos(TreeNode pNode, string strPath, bool* bAlreadyExisting, int* nInsertIndex)
        {
            NativeResourceHolder pItemData = null;
            NativeResourceHolder pFindedItemData = null;

            *bAlreadyExisting = false;

            if (strPath == null)
            {
                return;
            }

            for (*nInsertIndex = 0; *nInsertIndex < pNode.Nodes.Count; ++(*nInsertIndex))
            {
                pFindedItemData = (NativeResourceHolder)pNode.Nodes[*nInsertIndex].Tag;

                if (pFindedItemData != null && pFindedItemData.PrimaryText != null && pFindedItemData.PrimaryText.CompareTo(strPath) == 0) 
                {
                    *bAlreadyExisting = true;
                    return;
                }                
            }

            for (*nInsertIndex = 0; *nInsertIndex < pNode.Nodes.Count; ++(*nInsertIndex))
            {
                pItemData = (NativeResourceHolder)pNode.Nodes[*nInsertIndex].Tag;
                if (pItemData != null && pItemData.PrimaryText != null && pItemData.PrimaryText.CompareTo(strPath) > 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Checks for the same decimal-text key AddIcon uses; negative indexes are never keyed, so
        /// they return false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected bool IsIconExisting(int nSystemIcon)
        {
            int nFindImageIndex = -1;
            string strFindIcon = null;
            if (nSystemIcon < 0)
            {
                return false;
            }

            strFindIcon = string.Format("{0}", nSystemIcon);
            nFindImageIndex = ImageListIcon.Images.IndexOfKey(strFindIcon);
            if (nFindImageIndex >= 0)
            {
                return true;
            }

            return false;
        }

        // Disposes the object
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            // ReleaseShellCOM runs only on the disposing path, and the finally disposes the base
            // control even if releasing throws.
            if (bDisposing)
            {
                try
                {
                    // Disposes the managed Objects
                    ReleaseShellCOM();
                }
                finally
                {
                    // Call base class implementation
                    base.Dispose(true);
                }
            }
            else
            {
                // Call base class implementation
                base.Dispose(false);
            }
        }
    }
}
