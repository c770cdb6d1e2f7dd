/*
 * Fixed per-user paths: a tool folder under local application data, and the license file inside
 * it.
 */
using System;
using System.IO;

internal static class Cfg
{
    public static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JND28Tool");
    public static readonly string LicFile = Path.Combine(BaseDir, "license.key");
}
