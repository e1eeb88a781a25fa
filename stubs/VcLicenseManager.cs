// Stand-in for the licensing component, which is not to be had. Every call refuses (returns
// false), so VcProcess.Run stays refused.
using System;

namespace VideoComparerCore
{
    internal class VcLicenseManager : IDisposable
    {
        public bool GetComputerKey(ref string computerKey)
        {
            return false;
        }

        public bool GetLicenseType(uint val, string computerKey, string activationKey, ref LicenseType licenseType, ref uint expirationDateOrTrial)
        {
            return false;
        }

        public bool GetRemainingTime(ValueType dateInstall, LicenseType licenseType, uint expirationDateOrTrial, ref int remaining)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}
