/*
 * Persists one VcCacheContainer to disk and restores it. Save serializes the container with
 * BinaryFormatter into memory, runs CryptData over the bytes, and writes them followed by a 4-byte
 * checksum of the transformed bytes. Load reads the whole file, checks its size, computes the
 * checksum over all but the last 4 bytes, reverses CryptData, deserializes the container and
 * upgrades older cache versions before swapping it in. Both methods trace errors and return false
 * instead of throwing. The instance owns the held container, disposing it on Dispose or when Load
 * replaces it.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

using VideoComparerCore;

partial class CacheStorage : IDisposable
{
    #region Variables

    /// <summary>
    /// Owned by this instance: Load disposes the previous value before replacing it, and Dispose
    /// releases and nulls it, after which Save returns false.
    /// </summary>
    protected VcCacheContainer CacheContainer;

    /// <summary>
    /// Number of file entries read by the last successful Load; reset to 0 at the start of every
    /// Load, so it stays 0 when loading fails.
    /// </summary>
    protected int FileCountOnLoad;
    #endregion
    #region Constructors and Destructors
    // default constructor
    public CacheStorage()
    {
        CacheContainer = new VcCacheContainer();

        FileCountOnLoad = 0;
    }

    // destructor
    protected virtual void Dispose(bool disposing)
    {
        // Only explicit disposal releases the container; with disposing false nothing happens.
        if (disposing)
        {
            if (CacheContainer != null)
            {
                CacheContainer.Dispose();
            }
            CacheContainer = null;
        }
    }

    #endregion

    #region Member Methods

    public bool Save(string sFilePath)
    {
        bool bRet = true;
        FileStream fs = null;
        MemoryStream mss = null;
        try
        {
            if (CacheContainer == null)
            {
                return false;
            }

            // FileInfo is used only to get the target directory, which is created when missing so
            // that FileStream can create the file.
            FileInfo fileInfo = new FileInfo(sFilePath);

            if (Directory.Exists(fileInfo.DirectoryName) == false)
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            BinaryFormatter bf = new BinaryFormatter();
            mss = new MemoryStream();
            
            bf.Serialize(mss, CacheContainer);

            // GetBuffer returns the stream's internal array, which can be longer than mss.Length;
            // everything below uses mss.Length, so unused trailing capacity is transformed but
            // never checksummed or written.
            byte[] copiedBytes = mss.GetBuffer();

            // The checksum is taken after the transform, so Load can verify the file before
            // reversing it.
            if (CryptData(copiedBytes) == false)
            {
                bRet = false;
            }
            else
            {
                uint uiCrc = ComputeChecksum(copiedBytes, (int)mss.Length);

                byte[] copcrc = new byte[4];

                // Stores the checksum low byte first, e.g. 0x11223344 is written as 44 33 22 11;
                // Load reassembles it in the reverse direction.
                for (int nIdx = 0; nIdx < 4; ++nIdx)
                {
                    copcrc[nIdx] = (byte)uiCrc;
                    uiCrc = uiCrc >> 8;
                }

                // FileMode.Create replaces any existing file at this path.
                fs = new FileStream(sFilePath, FileMode.Create);

                fs.Write(copiedBytes, 0, (int)mss.Length);
                fs.Write(copcrc, 0, copcrc.Length);
                fs.Close();
            }

        }
        catch (Exception e)
        {
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}",
                new System.Diagnostics.StackFrame(true).GetFileLineNumber(), e.Message, e.StackTrace);

            bRet = false;
        }

        // Cleanup runs on both the success and failure paths; an exception while closing also
        // makes Save return false.
        try
        {
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }
            if (mss != null)
            {
                mss.Dispose();
            }
        }
        catch (Exception)
        {
            Trace.TraceInformation("\tInvalid DataCacheFile {0}", sFilePath);
            bRet = false;
        }

        return bRet;
    }



    public bool Load(string sFilePath)
    {
        FileStream fs = null;
        byte[] arBuffer = null;

        bool bRet = true;
        MemoryStream mss = null;

        try
        {
            FileCountOnLoad = 0;

            // Opened read-only; a missing or unreadable file throws and is reported through the
            // catch below as false.
            fs = new FileStream(sFilePath, FileMode.Open, FileAccess.Read);


            // Files that are empty or larger than 1 GiB are rejected before any buffer is
            // allocated.
            if (fs.Length <= 0 || fs.Length > 1 * 1024 * 1024 * 1024)
            {
                bRet = false;
            }

            uint uiCrcCalc = 0;
            uint uiCrcFile = 0;

            if (bRet == true)
            {
                // The whole file is read into one buffer, which the 1 GiB limit keeps within a
                // single array.
                arBuffer = new byte[fs.Length];

                fs.Read(arBuffer, 0, arBuffer.Length);

                // The last 4 bytes hold the checksum; for a file shorter than 4 bytes this index
                // is negative, ComputeChecksum then sums nothing and uiCrcFile stays 0.
                int nCrcFirstIndex = arBuffer.Length - 4;

                uiCrcCalc = ComputeChecksum(arBuffer, nCrcFirstIndex);

                uiCrcFile = 0;
                if (arBuffer.Length >= 4)
                {
                    // Reads the trailer from the last byte down, shifting earlier results left, so
                    // the last byte ends up most significant: bytes 44 33 22 11 give 0x11223344.
                    for (int i = arBuffer.Length - 1; i >= nCrcFirstIndex; --i)
                    {
                        uiCrcFile = arBuffer[i] | (uiCrcFile << 8);
                    }
                }

                // The checksum trailer has already been read, so it does not matter that CryptData
                // also transforms those 4 bytes.
                if (CryptData(arBuffer) == false)
                {
                    bRet = false;
                }
            }

            if (bRet == true)
            {
                mss = new MemoryStream(arBuffer);

                BinaryFormatter bf = new BinaryFormatter();

                VcCacheContainer container = (VcCacheContainer)bf.Deserialize(mss);

                // A container lacking either list is treated as invalid; the checksum is enforced
                // only for version 3 and up, so older files load even when it does not match.
                if (container != null && container.ListVcCacheFile != null && container.ListVcCacheCompareSession != null)
                {
                    // CRC safety test
                    if (container.VcCacheVersion >= 0x3 && uiCrcCalc != uiCrcFile)
                    {
                        Trace.TraceError("Invalid CRC of cache file!");
                        fs.Close();
                        return false;
                    }

                    // The old container is disposed only after the new one passed the checks, so a
                    // rejected file leaves the current cache intact.
                    if (CacheContainer != null)
                    {
                        CacheContainer.Dispose();
                    }
                    this.CacheContainer = container;

                    // update vc file
                    if (container.VcCacheVersion < 2)
                    {
                        // erase all compare sessions
                        IDisposable disposableSessions = container.ListVcCacheCompareSession as IDisposable;
                        // Caches older than version 2 lose all compare sessions and continue with
                        // an empty list.
                        if (disposableSessions != null)
                        {
                            disposableSessions.Dispose();
                        }
                        CacheContainer.ListVcCacheCompareSession = new List<VcCacheCompare>();
                    }

                    // A null exclusion set is replaced with an empty one so later code can use
                    // CacheExclude without a null check.
                    if (this.CacheContainer.CacheExclude == null)
                    {
                        this.CacheContainer.CacheExclude = new VcCacheExclude();
                    }
                    if (this.CacheContainer.VcCacheVersion < 5)
                    {
                        // Caches below version 5 get RemoveDuplicateExclude(0, false) once;
                        // stamping version 5 right after means the next Save writes an upgraded
                        // file and this step is not repeated.
                        this.CacheContainer.CacheExclude.RemoveDuplicateExclude(0, false);
                    }


                    this.CacheContainer.VcCacheVersion = 5;

                    // FileCount reflects the entries as read, before any later additions or
                    // removals.
                    this.FileCountOnLoad = CacheContainer.ListVcCacheFile.Count;

                    // set file indexes
                    for (int i = 0; i < CacheContainer.ListVcCacheFile.Count; ++i)
                    {
                        // nFileIndex is not taken from the file: each entry is renumbered to its
                        // list position, the invariant that RemoveFiles and MergeContainer rely
                        // on.
                        CacheContainer.ListVcCacheFile[i].nFileIndex = i;
                        
                        // set temporary values
                        CacheContainer.ListVcCacheFile[i].InitFromRead();
                    }

                    bRet = true;
                }
                else
                {
                    Trace.TraceError("Invalid cache file!");
                    fs.Close();
                    return false;
                }

                 
            }
        }
        catch (Exception)
        {
            Trace.TraceInformation("\tInvalid DataCacheFile {0}", sFilePath);

            bRet = false;
        }

        // Cleanup shared by every path that reaches here; the early returns above close the file
        // themselves.
        try
        {
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
                fs = null;
            }

            if (mss != null)
            {
                mss.Dispose();
            }
            mss = null;

            if (arBuffer != null)
            {
                arBuffer = null;
            }
            arBuffer = null;
        }
        catch (Exception e)
        {
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}",
                new System.Diagnostics.StackFrame(true).GetFileLineNumber(), e.Message, e.StackTrace);
        }

        return bRet;
    }


    /// <summary>
    /// Symmetric in-place transform of the cache body: each byte is XORed with a key stream that
    /// depends only on its position, so the same call encodes and decodes.
    /// </summary>
    protected bool CryptData(byte[] arBuffer)
    {
        if (arBuffer == null)
        {
            return false;
        }
        uint uiKey = 0x3C6EF372;
        for (int nIdx = 0; nIdx < arBuffer.Length; ++nIdx)
        {
            // The key advances by a multiply-add with uint wraparound and only its top byte is
            // used; it restarts from the same seed on every call, so byte n always gets the same
            // key byte whatever the buffer length, which lets Save transform the oversize
            // GetBuffer array and Load the exact file contents.
            uiKey = uiKey * 1664525u + 1013904223u;
            arBuffer[nIdx] ^= (byte)(uiKey >> 24);
        }
        return true;
    }

    /// <summary>
    /// Rolling checksum over the first nSiz bytes with uint wraparound; an nSiz of zero or less
    /// gives 0. Example: a single byte 0x00 gives (0x00 ^ 0x52EA3691) + 0 + 211 = 0x52EA3764.
    /// </summary>
    protected uint ComputeChecksum(byte[] arBuffer, int nSiz)
    {
        uint uiCrc = 0;
        for (int nIdx = 0; nIdx < nSiz; ++nIdx)
        {
            uiCrc = (arBuffer[nIdx] ^ 0x52EA3691u) + 7 * uiCrc + 211;
        }

        return uiCrc;
    }

    #endregion
    #region Property Methods

    public VcCacheContainer Container
    {
        get { return CacheContainer; }
        // Replaces the container without disposing the previous one.
        set { CacheContainer = value; }
    }
    public int FileCount
    {
        get { return FileCountOnLoad; }
        set { FileCountOnLoad = value; }
    }


    #endregion



    #region IDisposable Members

    // implementation of the IDisposable interface
    public void Dispose()
    {
        this.Dispose(true);

        // take this object off the finalization queue 
        GC.SuppressFinalize(this);
    }

    #endregion
}
