/*
 * Checks whether the signed-in user has the Skyscraper entitlement by waiting on the async
 * entitlements query. It returns false if that query faults, is cancelled or throws, so callers
 * get a plain yes or no.
 */
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Bcg;

using System;
using System.Threading.Tasks;

namespace Autodesk.Revit.UI.Collaborate.Utils
{
    public class EntitlementUtils
    {
        public static bool HasSkyscraperEntitlement()
        {
            try 
            {
                // callcack to synchrously evaluate the result when the task completes
                Task<bool> result = ManagementClientWrapper.GetEntitlementsAsync().ContinueWith(
                    t =>
                    {
                        // Every bit of the SkyscraperEntitlement flag must be set in the result.
                        return !t.IsFaulted && !t.IsCanceled && (t.Result & Entitlements.SkyscraperEntitlement) == Entitlements.SkyscraperEntitlement;
                    }
                 );
                // Blocks the calling thread until the query and this continuation finish.
                return result.Result;
            } 
            catch (Exception) 
            {
            }
            return false;
        }
    }
}
