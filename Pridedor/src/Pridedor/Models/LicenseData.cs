/*
 * Immutable license record: key, Nip, activation and expiry times.
 */
using System;
namespace Pridedor.Models;

public record LicenseData(string Key, string Nip, DateTime ActivatedOn, DateTime ExpiresOn);
