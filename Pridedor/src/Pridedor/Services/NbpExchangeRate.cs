/*
 * Immutable exchange-rate value that gets value equality from its record declaration.
 */
using System;

namespace Pridedor.Services
{
    public sealed record NbpExchangeRate(string CurrencyCode, decimal Rate, DateTime EffectiveDate, string TableNumber);
}
