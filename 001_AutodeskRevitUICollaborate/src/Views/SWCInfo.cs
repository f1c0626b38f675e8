/*
 * Bundles a culture and an owner window handle into one object, storing both exactly as the
 * constructor receives them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Autodesk.Revit.UI.Collaborate.Views;

internal class SWCInfo
{
    public CultureInfo m_cultureInfo;
    public IntPtr m_ownerHandle;
    public SWCInfo(CultureInfo info, IntPtr handle)
    {
        m_cultureInfo = info;
        m_ownerHandle = handle;
    }
}
