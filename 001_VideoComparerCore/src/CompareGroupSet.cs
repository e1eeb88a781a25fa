/*
 * Collects one group of compare results (video pairs, file reports and file index entries) so that
 * groups found separately can be merged and then numbered together. MergeFrom moves another set's
 * contents into this one and empties the source. SetGroup then writes one group id into every pair
 * member, report and item. Dispose sets all three lists to null, so neither call may follow it.
 */
using System;
using System.Collections.Generic;
using VideoComparerCore;

internal class CompareGroupSet : IDisposable
{
    public List<VcDataPair> DataPairs;
    public List<VcFileReport> Reports;
    public List<VideoFileIndex> GroupItems;

    /// <summary>
    /// Both ids start at -1; SetGroup sets GroupId only.
    /// </summary>
    public int ItemGroupId;
    public int GroupId;
  
    public CompareGroupSet()
    {
        DataPairs = new List<VcDataPair>();
        Reports = new List<VcFileReport>();
        GroupItems = new List<VideoFileIndex>();

        GroupId = -1;
        ItemGroupId = -1;
    }


    /// <summary>
    /// Sets the three list references to null, so the set cannot be used after this runs.
    /// </summary>
    private void DisposeData()
    {
        if (DataPairs != null)
        {
            List<VcDataPair> arDataPair = DataPairs;

            IDisposable dispPair = arDataPair as IDisposable;
            if (dispPair != null)
                dispPair.Dispose();

            DataPairs = null;
        }

        if (Reports != null)
        {
            List<VcFileReport> arFileReports = Reports;

            IDisposable disp = arFileReports as IDisposable;
            if (disp != null)
                disp.Dispose();

            Reports = null;
        }

        if (GroupItems != null)
        {
            List<VideoFileIndex> arGroup = GroupItems;

            IDisposable disp = arGroup as IDisposable;
            if (disp != null)
                disp.Dispose();

            GroupItems = null;
        }
    }

    /// <summary>
    /// Pairs are appended as they are, but reports and items are added only when IndexOf does not
    /// already find them, so an entry shared by both sets appears once. Each source list is cleared
    /// after copying, which leaves vcWorkingData empty but still usable. The result is false only
    /// for a null argument.
    /// </summary>
    public bool MergeFrom(CompareGroupSet vcWorkingData)
    {
        if (vcWorkingData == null)
            return false;

        DataPairs.AddRange(vcWorkingData.DataPairs);
        vcWorkingData.DataPairs.Clear();

        int nIndexReports = 0;
        for (nIndexReports = 0; nIndexReports < vcWorkingData.Reports.Count; nIndexReports++)
        {
            if (Reports.IndexOf(vcWorkingData.Reports[nIndexReports]) == -1)
                Reports.Add(vcWorkingData.Reports[nIndexReports]);
        }
        vcWorkingData.Reports.Clear();


        int nIndexData = 0;
        for (nIndexData = 0; nIndexData < vcWorkingData.GroupItems.Count; nIndexData++)
        {
            if (GroupItems.IndexOf(vcWorkingData.GroupItems[nIndexData]) == -1)
                GroupItems.Add(vcWorkingData.GroupItems[nIndexData]);
        }
        vcWorkingData.GroupItems.Clear();

        return true;
    }

    public void SetGroup(int nGroupId)
    {
        GroupId = nGroupId;
        int nPairIndex = 0;

        if (DataPairs.Count > 0)
        {
            // The group text is 1-based while nGroupId stays 0-based: group 0 is written as "1".
            int nGroupIdIndex = nGroupId + 1;
            int nImageIndex = 0;

            for (nPairIndex = 0; nPairIndex < DataPairs.Count; nPairIndex++)
            {
                for (nImageIndex = 0; nImageIndex < 2; nImageIndex++)
                {
                    // Both sides of each pair, index 0 and 1, get the same group.
                    DataPairs[nPairIndex].arVcDataBase[nImageIndex].Group = String.Format("{0}", nGroupIdIndex);
                    DataPairs[nPairIndex].arVcDataBase[nImageIndex].nGroupId = nGroupId;
                }
            }
        }


        int nReportIndex = 0;
        if (Reports.Count > 0)
        {
            int nGroupIdIndex = nGroupId + 1;

            for (nReportIndex = 0; nReportIndex < Reports.Count; nReportIndex++)
            {
                Reports[nReportIndex].Group = String.Format("{0}", nGroupIdIndex);
                Reports[nReportIndex].nGroupId = nGroupId;
            }
        }

        int nGroupDataIndex = 0;
        for (; nGroupDataIndex < GroupItems.Count; nGroupDataIndex++)
            GroupItems[nGroupDataIndex].ReferenceIndex = nGroupId;
        
    }

    protected virtual void Dispose(bool bDisposing)
    {
        if (bDisposing)
        {
            DisposeData();
        }

    }

    #region IDisposable Members

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
