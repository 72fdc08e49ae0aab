using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelnoBex.Launcher.Security;

namespace VelnoBex.Launcher.Models;

/// <summary>
/// The string values are case-sensitive: "ifMissing" is camelCase.
/// </summary>
public static class InstallModes
{
    public const string Replace = "replace";
    public const string IfMissing = "ifMissing";
}

/// <summary>Identifica a fase em execução do launcher.</summary>
public enum LauncherPhase { Verification, Downloading, Installing }
