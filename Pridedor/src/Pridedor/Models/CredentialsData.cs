/*
 * Plain settable container for a Nip, a token, a key password, an optional license, a
 * used-licenses string list and a startup count.
 */
using System.Collections.Generic;

namespace Pridedor.Models;

public class CredentialsData
{
    public string? Nip { get; set; }
    public string? Token { get; set; }
    public string? KeyPassword { get; set; }
    public LicenseData? License { get; set; }

    public List<string> usedLicenses { get; set; } = new();

    public int LastMonthStartupCount { get; set; } = 0;
}
