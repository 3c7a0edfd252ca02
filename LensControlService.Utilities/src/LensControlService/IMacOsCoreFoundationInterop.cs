/*
 * Reads app bundle info values by key and the app's install date.
 */
using System;

namespace LensControlService
{
    public interface IMacOSCoreFoundationInterop
    {
        string GetInfoDictionaryValue(string key);
        DateTime GetAppInstallDate();
    }
}
