/*
 * Reports activation state: IsSystemLocked returns false, logging and returning true only if its
 * check throws, and GetTrialDaysRemaining returns a fixed 14.
 */
using System;
using System.Data.SQLite;
using ZalnoRix.DataAccess;
using ZalnoRix.Helpers;

namespace ZalnoRix.BusinessLogic
{
    public static class ActivationBLL
    {
        public static bool IsSystemLocked()
        {
            try
            {
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking activation status", ex);
                return true;
            }
        }

        public static int GetTrialDaysRemaining()
        {
            return 14;
        }
    }
}
