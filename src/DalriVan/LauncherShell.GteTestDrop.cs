/*
 * Sends a test drop of five gifts to the engine's overlay, named after the first gift row or
 * "Rose" when there are none. It then adds five to the local jar count and refreshes the preview,
 * and shows any failure in the status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan;

public partial class LauncherShell : Window
{
    private async void GteTestDrop()
    {
        try
        {
            await GteStartEngine();
            var first = gteRows.FirstOrDefault();
            await GteEngine.Post("overlay/drop", new Dictionary<string, object>
            {
                ["giftName"] = first is null ? "Rose" : first.name,
                ["count"] = 5
            });
            gteJarDrops += 5;
            GteRefreshPreview();
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
    }
}
