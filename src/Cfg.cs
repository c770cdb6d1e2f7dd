/*
 * Fixed per-user paths: a tool folder under local application data, and the license file inside
 * it. Ver is the program's version, used by Updater.
 */
using System;
using System.IO;

internal static class Cfg
{
    public static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JND28Tool");
    public static readonly string LicFile = Path.Combine(BaseDir, "license.key");
    public const string Ver = Program.VERSION;
}
