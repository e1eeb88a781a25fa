/*
 * Tree view that draws check marks as node images: each image joins a checkbox picture for the
 * node's CheckState with an icon from ImageListIcon, built once per icon and state and cached by
 * key. When a node whose Tag is a TreeNodeTag changes its check, the new state is recorded and the
 * node is redrawn. The state is then copied to every tagged descendant, and ancestors are
 * recomputed from their children, so they may show as indeterminate. IgnoreClickAction is raised
 * around this work so the check changes it makes do not restart it. Space, or a left click on the
 * checkbox half of a node image, toggles Checked and enters the same path.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

public class TreeView3States : TreeView {
    public TreeView3States() {
        m_bCheckBoxes3States = true;
        m_bThreeStatesStyle = true;
        m_pImageListIcon = null;
        m_pImageListState = null;
        IgnoreClickAction = 0;
        ImageList = null;
    }

    void cleanup() {
        if (ImageList != null) {
            ImageList.Dispose();
        }
        ImageList = null;

        if (m_pImageListState != null) {
            m_pImageListState.Dispose();
        }
        m_pImageListState = null;
    }

    /// <summary>
    /// Hides TreeView.CheckBoxes rather than setting it; the stored flag only decides whether
    /// UpdateParentState forces a parent's Checked to follow its children.
    /// </summary>
    public bool CheckBoxes {
        get { return m_bCheckBoxes3States; }
        set { m_bCheckBoxes3States = value; }
    }

    public bool ThreeStatesStyle {
        get { return m_bThreeStatesStyle; }
        set { m_bThreeStatesStyle = value; }
    }

    /// <summary>
    /// The caller's icon list, never disposed here; AddImage returns -1 until it is set.
    /// </summary>
    public ImageList ImageListIcon {
        get { return m_pImageListIcon; }
        set { m_pImageListIcon = value; }
    }

    protected override void OnAfterCheck(TreeViewEventArgs e) {
        TreeNode pNode = null;
        TreeNodeTag pTag = null;

        base.OnAfterCheck(e);

        // A nonzero counter means this change came from the propagation below, which already
        // handles it.
        if (IgnoreClickAction > 0)
            return;

        pNode = e.Node;
        pTag = pNode.Tag as TreeNodeTag;

        if (pTag == null)
            return;

        // Setting Checked on children and ancestors raises this handler again, and the raised
        // counter makes those calls return at once.
        IgnoreClickAction++;
        pTag.CheckedState = pNode.Checked ? CheckState.Checked : CheckState.Unchecked;
        UpdateState(pNode);
        UpdateChildState(pNode);
        UpdateParentState(pNode.Parent);
        IgnoreClickAction--;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Space && SelectedNode != null) {
            // Toggling Checked raises OnAfterCheck, which does the propagation.
            SelectedNode.Checked = !SelectedNode.Checked;
        }
    }


    protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e) {
        TreeNode pNode;
        TreeViewHitTestInfo pInfoCheckBox = null;
        TreeViewHitTestInfo pInfoImage = null;

        pInfoImage = null;
        pInfoCheckBox = null;
        pNode = null;

        base.OnNodeMouseClick(e);

        if (e.Button != MouseButtons.Left)
            return;

        // The combined images exist only after AddImage has built ImageList.
        if (ImageList == null)
            return;

        pInfoCheckBox = HitTest(e.X, e.Y);
        // The second probe is half an image width to the right, so both probes land on the image
        // only when the click is in the left half, where the checkbox is drawn; with the
        // 34-pixel-wide combined image the offset is 17.
        pInfoImage = HitTest(e.X + ImageList.ImageSize.Width / 2, e.Y);

        if (pInfoCheckBox == null || pInfoImage == null)
            return;

        if (pInfoCheckBox.Location != TreeViewHitTestLocations.Image || pInfoImage.Location != TreeViewHitTestLocations.Image)
            return;

        pNode = e.Node;
        pNode.Checked = !pNode.Checked;
    }

    protected override void OnAfterExpand(TreeViewEventArgs e) {
        base.OnAfterExpand(e);

        IgnoreClickAction++;
        IgnoreClickAction--;
    }

    protected void CreateImageListState() {
        int nIndex;
        Graphics pGraphics;

        Bitmap pBitmap = null;
        pGraphics = null;

        m_pImageListState = new ImageList();
        m_pImageListState.ColorDepth = ColorDepth.Depth32Bit;

        // Indexes 0, 1 and 2 match the integer values of CheckState.Unchecked, Checked and
        // Indeterminate, which AddImage uses to pick a picture.
        for (nIndex = 0; nIndex < 3; nIndex++) {
            pBitmap = new Bitmap(16, 16);
            pGraphics = Graphics.FromImage(pBitmap);

            switch (nIndex) {
                case 0:
                    CheckBoxRenderer.DrawCheckBox(pGraphics, new Point(0, 0), CheckBoxState.UncheckedNormal);
                    break;

                case 1:
                    CheckBoxRenderer.DrawCheckBox(pGraphics, new Point(0, 0), CheckBoxState.CheckedNormal);
                    break;

                case 2:
                    CheckBoxRenderer.DrawCheckBox(pGraphics, new Point(0, 0), CheckBoxState.MixedNormal);
                    break;
            }

            pGraphics.Dispose();
            m_pImageListState.Images.Add(pBitmap);
        }
    }

    protected void UpdateState(TreeNode pNode) {
        TreeNodeTag pTag = null;

        pTag = pNode.Tag as TreeNodeTag;
        if (pTag == null)
            return;

        int nImageIndex = AddImage(pTag.IconIndex, pTag.CheckedState);

        // Both indexes are set so that selecting the node does not swap its picture; -1 from
        // AddImage leaves it without one.
        pNode.SelectedImageIndex = nImageIndex;
        pNode.ImageIndex = nImageIndex;
    }

    protected int AddImage(int nIconIndex, CheckState checkState) {
        string strKey = null;

        Bitmap bitmap;
        Image pImageState;
        Image pImageIcon = null;

        pImageIcon = null;
        bitmap = null;
        int nImageIndex, nImageIndexCached;
        Graphics pGraphics = null;

        if (ImageList == null) {
            ImageList = new ImageList();
            ImageList.ColorDepth = ColorDepth.Depth32Bit;
            // With the default 16 by 16 size this gives 34 by 16: a checkbox, a two-pixel gap and
            // an icon.
            ImageList.ImageSize = new Size(ImageList.ImageSize.Width * 2 + 2, ImageList.ImageSize.Height);
            CreateImageListState();
        }

        if (ImageList == null || m_pImageListIcon == null || m_pImageListState == null) {
            return -1;
        }

        nImageIndexCached = -1;
        nImageIndex = 0;
        strKey = "";

        if (nIconIndex >= 0) {
            // The key ties a cached image to one icon and state; icon 3 checked gives
            // "Icon3State1".
            strKey = string.Format("Icon{0}State{1}", nIconIndex, (int)checkState);
            nImageIndexCached = ImageList.Images.IndexOfKey(strKey);
        }

        if (nImageIndexCached >= 0) {
            nImageIndex = nImageIndexCached;
        }
        else {
            pImageState = null;
            if ((int)checkState >= 0 && (int)checkState < m_pImageListState.Images.Count) {
                pImageState = m_pImageListState.Images[(int)checkState];
            }

            pImageIcon = null;
            if (nIconIndex >= 0 && nIconIndex < m_pImageListIcon.Images.Count) {
                pImageIcon = m_pImageListIcon.Images[nIconIndex];
            }

            if (pImageState == null || pImageIcon == null)
                return -1;

            // The new image's index is the count before it is added.
            nImageIndex = ImageList.Images.Count;

            bitmap = new Bitmap(ImageList.ImageSize.Width, ImageList.ImageSize.Height);
            pGraphics = Graphics.FromImage(bitmap);

            pGraphics.DrawImage(pImageState, 0, 0);
            // The icon starts at (34 - 2) / 2 + 2 = 18, just after the checkbox half and the gap.
            pGraphics.DrawImage(pImageIcon, (ImageList.ImageSize.Width - 2) / 2 + 2, 0);
            pGraphics.Dispose();

            if (strKey.Length > 0) {
                ImageList.Images.Add(strKey, bitmap);
            }
            else {
                ImageList.Images.Add(bitmap);
            }
        }

        return nImageIndex;
    }

    protected void UpdateChildState(TreeNode pNode) {
        TreeNode pNodeChild = null;
        IEnumerator pEnum = null;
        TreeNodeTag pTag = null;
        TreeNodeTag pTagChild = null;

        pEnum = null;
        pNodeChild = null;
        pTag = null;
        pTagChild = null;

        pTag = pNode.Tag as TreeNodeTag;

        if (pTag == null)
            return;

        pEnum = pNode.Nodes.GetEnumerator();

        while (pEnum.MoveNext()) {
            pNodeChild = (TreeNode)pEnum.Current;
            pTagChild = pNodeChild.Tag as TreeNodeTag;

            // A child without a TreeNodeTag is skipped along with its whole subtree.
            if (pTagChild != null) {
                // This raises OnAfterCheck for the child; when called from OnAfterCheck, that
                // handler returns at once because the counter is raised.
                pNodeChild.Checked = pNode.Checked;

                pTagChild.CheckedState = pTag.CheckedState;
                UpdateState(pNodeChild);

                if (pNodeChild.Nodes.Count > 0) {
                    UpdateChildState(pNodeChild);
                }
            }
        }

        return;
    }

    protected void UpdateParentState(TreeNode pNode) {
        TreeNodeTag pTag = null;

        int nState_Unchecked, nState_Checked, nState_Indeterminate;

        if (pNode == null)
            return;

        pTag = pNode.Tag as TreeNodeTag;

        if (pTag == null)
            return;

        CheckState eStatePrev;
        TreeNodeTag pTagChild = null;
        IEnumerator pEnum = null;
        nState_Indeterminate = 0;
        nState_Checked = 0;
        nState_Unchecked = 0;

        eStatePrev = pTag.CheckedState;

        pEnum = pNode.Nodes.GetEnumerator();

        // Counting stops at the first indeterminate child, since one is enough to make this node
        // indeterminate; untagged children are not counted.
        while (pEnum.MoveNext()) {
            TreeNode pNodeChild = (TreeNode)pEnum.Current;
            pTagChild = pNodeChild.Tag as TreeNodeTag;

            if (pTagChild != null) {
                if (pTagChild.CheckedState == CheckState.Checked) {
                    nState_Checked++;
                }
                else if (pTagChild.CheckedState == CheckState.Indeterminate) {
                    nState_Indeterminate++;
                    break;
                }
                else {
                    nState_Unchecked++;
                }
            }
        }

        // Here Checked follows the children. If all tagged children are checked, or none are
        // tagged, it is set; if any is unchecked, it is cleared; if a child is indeterminate, it
        // is left alone.
        if (m_bCheckBoxes3States) {
            if (nState_Indeterminate == 0) {
                if (nState_Unchecked == 0) {
                    if (pNode.Nodes.Count > 0 && pNode.Checked != true) {
                        pNode.Checked = true;
                    }
                }
                else {
                    if (pNode.Checked) {
                        pNode.Checked = false;
                    }
                }
            }
        }

        if (pNode.Nodes.Count == 0) {

            pTag.CheckedState = pNode.Checked ? CheckState.Checked : CheckState.Unchecked;

        }
        else {

            // When the node's own Checked disagrees with children that are all checked or all
            // unchecked, the result is Indeterminate.
            if (nState_Indeterminate > 0) {
                pTag.CheckedState = CheckState.Indeterminate;

            }
            else {
                if (nState_Checked > 0 && nState_Unchecked == 0) {
                    if (pNode.Checked)
                        pTag.CheckedState = CheckState.Checked;
                    else
                        pTag.CheckedState = CheckState.Indeterminate;
                }
                else if (nState_Checked > 0) {
                    // With three children, two checked and one unchecked, both counts are nonzero,
                    // so the node is Indeterminate.
                    pTag.CheckedState = CheckState.Indeterminate;
                }
                else {
                    if (pNode.Checked) {
                        pTag.CheckedState = CheckState.Indeterminate;
                    }
                    else {
                        pTag.CheckedState = CheckState.Unchecked;
                    }
                }
            }
        }

        UpdateState(pNode);

        // The walk upward stops at the first ancestor whose state does not change.
        if (eStatePrev != pTag.CheckedState) {
            if (pNode.Parent != null) {
                UpdateParentState(pNode.Parent);
            }
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Disposes the combined and state image lists this control created; the icon list
            // belongs to the caller.
            try {
                cleanup();
            }
            finally {
                base.Dispose(true);
            }
        }
        else {
            base.Dispose(false);
        }
    }


    /// <summary>
    /// Starts true and is read by UpdateParentState.
    /// </summary>
    protected bool m_bCheckBoxes3States;
    protected bool m_bThreeStatesStyle;
    protected ImageList m_pImageListIcon;
    protected ImageList m_pImageListState;
    /// <summary>
    /// Reentrancy counter for check propagation, raised in OnAfterCheck.
    /// </summary>
    protected int IgnoreClickAction;
}

/// <summary>
/// Per-node check state and icon index, read through a node's Tag; the default icon index of -1
/// makes AddImage return -1 and build no image.
/// </summary>
class TreeNodeTag {
    public TreeNodeTag() {
        CheckedState = CheckState.Unchecked;
        IconIndex = -1;
    }

    public CheckState CheckedState;
    public int IconIndex;
}
