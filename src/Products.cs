/*
 * Lists installed products for a fixed set of upgrade codes. Find walks Known, asks Windows
 * Installer for every product code registered under each upgrade code, and reads each product's
 * version string. It returns one InstalledProduct per product code found and queries the installer
 * again on every call.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ralrimex.Setup
{
    // MsiEnumRelatedProducts — kurulu paketleri UpgradeCode üzerinden bulur
    // (registry gezmeden).
    internal static class Products
    {
        private static readonly (string key, string label, string upgradeCode)[] Known =
        {
            ("client", "Ralrimex İstemci", "{B2D4F6A8-1C3E-4A5B-8D7F-9E0A1B2C3D4E}"),
            ("kasa", "Ralrimex Kasa", "{4E8B2A61-7D3C-4F95-A0B6-C2D9E1F37A58}"),
            ("hub", "Ralrimex Hub", "{6C1F8E52-3B7A-4D0E-9C4B-2E5A7D9F1A30}"),
        };

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(
            string upgradeCode, uint reserved, uint index, [Out] char[] productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiGetProductInfo(
            string product, string property, [Out] char[] value, ref int size);

        public static List<InstalledProduct> Find()
        {
            var list = new List<InstalledProduct>();
            foreach (var (key, label, upgradeCode) in Known)
            {
                // Product codes are 38-character braced GUIDs, so 39 leaves room for the
                // terminating null; the buffer is reused for every index.
                var buf = new char[39];
                // Indexes count up from 0 and stop at the first nonzero return, so running out of
                // items and an error both end the list.
                for (uint i = 0; MsiEnumRelatedProducts(upgradeCode, 0, i, buf) == 0; i++)
                {
                    var productCode = new string(buf, 0, 38);

                    var vbuf = new char[32];
                    // vsize goes in as the buffer capacity and comes back as the length written,
                    // so the string below takes only that many characters.
                    int vsize = vbuf.Length;
                    bool hasVer = MsiGetProductInfo(productCode, "VersionString",
                                                    vbuf, ref vsize) == 0;

                    list.Add(new InstalledProduct(key, label, productCode,
                                                  hasVer ? new string(vbuf, 0, vsize) : ""));
                }
            }
            return list;
        }
    }
}
