/*
 * Picks which video in a group to keep by scoring each file report and returning the index of the
 * best one. Select scores every VcFileReport with GetVideoScore for the chosen GroupKeepSel and
 * keeps the first highest score. It returns -1 for a null or empty list or for None. A score is
 * built from the duration raised to 1.2, a bit rate scaled by a codec factor, or their product,
 * negated when the shorter or lower-quality file is wanted. GetFourCCQualityFactor upper-cases the
 * letters of the four-byte code, looks it up in a fixed table and, on a miss, tries the
 * byte-reversed form once. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using System.Diagnostics;

namespace VideoComparerCore
{
    /// <summary>
    /// Holds no fields; one instance can score any number of groups.
    /// </summary>
    public class VcVideoGroupSelector : IDisposable
    {
        public VcVideoGroupSelector()
        {

        }

        public int Select(GroupKeepSel nGroupKeepSel, List<VcFileReport> listVcFileReport)
        {
            // Callers must treat -1 as no selection.
            if (listVcFileReport == null || listVcFileReport.Count == 0 || nGroupKeepSel == GroupKeepSel.None) return -1;

            double[] fBit = new double[listVcFileReport.Count];

            for (int nCnt = 0; nCnt < listVcFileReport.Count; nCnt++)
            {
                fBit[nCnt] = GetVideoScore(nGroupKeepSel, listVcFileReport[nCnt]);
            }

            // Only a strictly greater score replaces the current best, so ties keep the earliest
            // index; scores {5, 9, 9} give 1.
            int nSelected = 0;
            double fTmp1 = fBit[0];

            for (int nCnt = 1; nCnt < listVcFileReport.Count; nCnt++)
            {
                double fTmp2 = fBit[nCnt];
                if
                (
                    fTmp2 > fTmp1
                )
                {
                    fTmp1 = fTmp2;
                    nSelected = nCnt;
                }
            }
            return nSelected;

        }// end of Select

        public double GetVideoScore(GroupKeepSel nGroupKeepSel, VcFileReport vcFileReport)
        {
            double tScore, fBitPerSec, fInvDurPowVar;

            // Durations of zero or below count as 1 ms.
            long tDurationMs = Math.Max(1, vcFileReport.nDurationMs); // avoid div by zero

            // Duration in ms raised to 1.2, so it grows a little faster than duration; 10000 ms
            // gives about 63096.
            fInvDurPowVar = Math.Pow(tDurationMs, 1.2);

            // video profile score
            Double tFourCCFactor = GetFourCCQualityFactor(vcFileReport.nFourCC);

            // Bits per second from the size in bytes, times the codec factor. For example,
            // 10,000,000 bytes over 9999 ms gives (9999+1)/1000 = 10 s and 8,000,000 bits/s.
            fBitPerSec = vcFileReport.nFileSize * 8.0 / ((tDurationMs + 1) / 1000.0) * tFourCCFactor;

            tScore = 0;

            // A GroupKeepSel not listed leaves every score at 0, so all items tie and Select
            // returns 0.
            switch (nGroupKeepSel)
            {
                #region GroupKeepSel.LongestDuration
                case GroupKeepSel.LongestDuration:
                    {
                        tScore = fInvDurPowVar;
                    }
                    break;
                #endregion

                #region GroupKeepSel.ShorterDuration
                case GroupKeepSel.ShorterDuration:
                    {
                        // Negating the score turns Select's maximum into a minimum, so the
                        // shortest file wins.
                        tScore = -fInvDurPowVar;
                    }
                    break;
                #endregion

                #region GroupKeepSel.HighestQuality
                case GroupKeepSel.HighestQuality:
                    {
                        tScore = fBitPerSec;
                    }
                    break;
                #endregion

                #region GroupKeepSel.LowestQuality
                case GroupKeepSel.LowestQuality:
                    {
                        tScore = -fBitPerSec;
                    }
                    break;
                #endregion

                #region  GroupKeepSel.HighestQualityAndLongestDuration
                case GroupKeepSel.HighestQualityAndLongestDuration:
                    {
                        // The product rewards files that are both long and high in bit rate; a
                        // zero codec factor makes this score 0.
                        tScore = fBitPerSec * fInvDurPowVar;
                    }
                    break;
                #endregion


            }// end of switch

            return tScore;

        }// end of GetVideoScore

        /// <summary>
        /// Static, so it can be called without a selector instance. It returns 1 when neither byte
        /// order matches the table.
        /// </summary>
        public static Double GetFourCCQualityFactor(uint nFourCC)
        {
            uint nFourCCtmp, nFourCCsrc;
            double fQualityFactor;
            uint x, uCnt;
            int n;
            bool bFound;

            uint ou, od;

            // ou collects the bytes in the same order, most significant first, with lower-case
            // ASCII letters turned to upper-case by subtracting 32.
            ou = 0;
            od = 4;

            x = nFourCC;

            do
            {
                n = (int)(x >> 24);
                if (n >= 'a' && n <= 'z') n -= 32;
                x <<= 8;
                ou <<= 8;
                ou |= (uint)n;
                --od;
            } while (od > 0);

            nFourCCtmp = ou;


            nFourCCsrc = nFourCCtmp;
            fQualityFactor = 1;

            // uCnt counts tries: the normalised code first, then its byte-reversed form. After the
            // second miss the loop stops, and the value traced is the normalised form again, since
            // reversing twice restores it.
            for (uCnt = 1; ; uCnt++)
            {
                bFound = true;
                switch (nFourCCsrc)
                {

                    #region factor 0.55
                    // Each case is the upper-cased four-byte code read as a 32-bit integer; a zero
                    // code falls in this 0.55 group.
                    case 0:
                    case 1094867282:
                    case 1095585863:
                    case 1095980593:
                    case 1095980594:
                    case 1095980632:
                    case 1113010480:
                    case 1128552003:
                    case 1128678211:
                    case 1145913905:
                    case 1145913906:
                    case 1145916210:
                    case 1146312260:
                    case 1146499637:
                    case 1146500400:
                    case 1146504019:
                    case 1146505265:
                    case 1146505284:
                    case 1146508100:
                    case 1146508108:
                    case 1162687062:
                    case 1195724632:
                    case 1229997142:
                    case 1280135218:
                    case 1295136305:
                    case 1296715847:
                    case 1296909651:
                    case 1297101396:
                    case 1297101398:
                    case 1346655811:
                    case 1347047495:
                    case 1396788787:
                    case 1397575732:
                        {
                            fQualityFactor = 0.55;
                        }
                        break;
                    #endregion

                    #region factor 0.2
                    case 1095060809:
                    case 1095389255:
                    case 1128943687:
                    case 1129464141:
                    case 1179404880:
                    case 1179801409:
                    case 1179801412:
                    case 1196442951:
                    case 1230123569:
                    case 1246774599:
                    case 1246775116:
                    case 1279938631:
                    case 1297106247:
                    case 1297307203:
                    case 1346981169:
                    case 1346981170:
                    case 1397765172:
                    case 1397765428:
                    case 1447647308:
                        {
                            fQualityFactor = 0.2;
                        }
                        break;
                    #endregion

                    #region factor 2.8
                    case 1211250229:
                    case 1211250230:
                    case 1211250231:
                    case 1211250232:
                    case 1211250233:
                    case 1448098096:
                        {
                            fQualityFactor = 2.8;
                        }
                        break;
                    #endregion

                    #region factor 2
                    case 1096172337:
                    case 1145132611:
                    case 1211250228:
                    case 1297306418:
                    case 1381380912:
                    case 1381381168:
                    case 1398165811:
                    case 1448097840:
                    case 1464686131:
                    case 1464686145:
                    case 1465271089:
                    case 1479685684:
                        {
                            fQualityFactor = 2;
                        }
                        break;
                    #endregion

                    #region factor 1
                    case 860444209:
                    case 860444210:
                    case 1095775281:
                    case 1112100427:
                    case 1112300080:
                    case 1145656883:
                    case 1145656884:
                    case 1145656885:
                    case 1145656920:
                    case 1145910358:
                    case 1146631472:
                    case 1179471924:
                    case 1211250227:
                    case 1228027443:
                    case 1278359091:
                    case 1279481650:
                    case 1279930955:
                    case 1280135220:
                    case 1295136307:
                    case 1295274802:
                    case 1296708163:
                    case 1297101874:
                    case 1297101875:
                    case 1297101907:
                    case 1297101908:
                    case 1297101910:
                    case 1297106740:
                    case 1297306417:
                    case 1313100624:
                    case 1313101891:
                    case 1313101896:
                    case 1313101904:
                    case 1313101907:
                    case 1347833165:
                    case 1347835698:
                    case 1381380400:
                    case 1381380656:
                    case 1395799603:
                    case 1397048391:
                    case 1398157616:
                    case 1447317335:
                    case 1447646799:
                    case 1448097328:
                    case 1448097329:
                    case 1448097330:
                    case 1448097584:
                    case 1464686129:
                    case 1464686130:
                    case 1464686313:
                    case 1479685683:
                    case 1482049860:
                        {
                            fQualityFactor = 1;
                        }
                        break;
                    #endregion

                    #region factor 100
                    // The largest factor in the table, which lifts the bit-rate scores of these
                    // codes far above the others.
                    case 22840:
                    case 5393477:
                    case 5845302:
                    case 943870035:
                    case 1095978051:
                    case 1129142603:
                    case 1129335873:
                    case 1129863473:
                    case 1129863474:
                    case 1129928022:
                    case 1129928025:
                    case 1179014705:
                    case 1196186199:
                    case 1212438851:
                    case 1212569941:
                    case 1280986929:
                    case 1297239109:
                    case 1346981194:
                    case 1380730164:
                    case 1380730168:
                    case 1397765168:
                    case 1446129968:
                    case 1482178894:
                    case 1496592689:
                    case 1496592720:
                    case 1498764857:
                    case 1498820914:
                    case 1498820918:
                    case 1514948930:
                        {
                            fQualityFactor = 100;
                        }
                        break;
                    #endregion


                    // On no match, the code is reversed below and looked up once more.
                    default:
                        {
                            bFound = false;
                        }
                        break;
                }// end of switch 

                if (bFound == true) break;

                // reverse byte order and try again
                nFourCCsrc = ((nFourCCsrc & 0x000000FF) << 24) |
                            ((nFourCCsrc & 0x0000FF00) << 8) |
                            ((nFourCCsrc & 0x00FF0000) >> 8) |
                            ((nFourCCsrc & 0xFF000000) >> 24);

                if (uCnt >= 2)
                {
                    Trace.TraceInformation("\tUnknown FourCC {0}", nFourCCsrc);
                    break;
                }

            }// end of for


            return fQualityFactor;

        }// end of GetFourCCQualityFactor

        #region Dispose
        /// <summary>
        /// Nothing to release; this is virtual so that subclasses can add their own cleanup.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
        }
        public void Dispose()
        {
            // Follows the usual dispose pattern, calling the virtual overload and then suppressing
            // finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }// end of Dispose
        #endregion

    }// end of class VcVideoGroupSelector


}// end of namespace VideoComparerCore
