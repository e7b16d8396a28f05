/*
 * Stores warehouse items in a LiteDB file under the app data folder and offers listing,
 * case-insensitive search, validated save and delete. Every operation runs under one lock and
 * checks for disposal first. Writes run inside a transaction that is rolled back on any early exit
 * or error, so the collection never keeps half of a change. Validation and lookup failures come
 * back as WarehouseItemSaveResult carrying a user message instead of as exceptions. Only use after
 * Dispose throws. IDs compare case-insensitively, so "A1" and "a1" name the same item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pridedor.Models;
using InvoiceModel = Pridedor.Rendering.Models.InvoiceModel;
using LiteDB;

namespace Pridedor.Services;

public sealed class WarehouseItemService : IDisposable
{
    private const string CollectionName = "warehouse_items";
    private const string DbFile = "warehouse_items.db";

    private readonly LiteDatabase _db;
    private readonly ILiteCollection<WarehouseItem> _items;
    private bool _disposed;
    private readonly object _syncRoot = new();

    public WarehouseItemService(FileService fileService)
    {
        ArgumentNullException.ThrowIfNull(fileService);

        string dbPath = Path.Combine(fileService.AppDataPath, DbFile);
        // Shared connection mode lets other LiteDatabase instances open the same file.
        _db = new LiteDatabase($"Filename={dbPath};Connection=shared");
        _items = _db.GetCollection<WarehouseItem>(CollectionName, BsonAutoId.ObjectId);
    }

    public IReadOnlyList<WarehouseItem> GetAll()
    {
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            // Results are materialized inside the lock, so callers get a snapshot sorted by name
            // and then by Id.
            return OrderItems(_items.FindAll()).ToList();
        }
    }

    public IReadOnlyList<WarehouseItem> SearchByNameOrId(string? query)
    {
        string? normalizedQuery = query?.Trim();

        // A null or whitespace-only query returns every item.
        if (string.IsNullOrEmpty(normalizedQuery))
            return GetAll();

        lock (_syncRoot)
        {
            ThrowIfDisposed();
            // Filters in memory with culture-aware, case-insensitive substring matching on name or
            // Id: "kaw" matches "Kawa".
            return OrderItems(
                    _items.FindAll().Where(item =>
                        item.Name.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase) ||
                        item.Id.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
        }
    }

    /// <summary>
    /// A null originalId means a new item. Otherwise it names the stored item being edited, which
    /// may be renamed to item.Id.
    /// </summary>
    public WarehouseItemSaveResult Save(WarehouseItem item, string? originalId = null)
    {
        if (item == null)
            return Failure("Nie podano towaru do zapisania.");

        // Trims the caller's object in place and turns nulls into empty strings before validation.
        item.Id = item.Id?.Trim() ?? string.Empty;
        item.Name = item.Name?.Trim() ?? string.Empty;
        item.GtuCode = item.GtuCode?.Trim() ?? string.Empty;
        item.Unit = item.Unit?.Trim() ?? string.Empty;
        item.Description = item.Description?.Trim() ?? string.Empty;

        if (item.Id.Length == 0)
            return Failure("ID towaru jest wymagane.");
        if (item.Name.Length == 0)
            return Failure("Nazwa towaru jest wymagana.");
        if (item.Unit.Length == 0)
            return Failure("Jednostka miary jest wymagana.");
        if (item.Price < 0)
            return Failure("Cena nie może być ujemna.");
        if (item.PriceBase != InvoiceModel.PriceCalculation.Net &&
            item.PriceBase != InvoiceModel.PriceCalculation.Gross)
            return Failure("Sposób podania ceny jest nieprawidłowy.");
        if (!IsValidVatRate(item))
            return Failure("Wybrana stawka VAT jest nieprawidłowa.");

        // A blank originalId is treated as null, so the call acts as an insert.
        string? normalizedOriginalId = string.IsNullOrWhiteSpace(originalId) ? null : originalId.Trim();
        lock (_syncRoot)
        {
            ThrowIfDisposed();

            bool transactionStarted = false;
            try
            {
                // Returns false when a transaction is already open, and the save is refused.
                transactionStarted = _db.BeginTrans();
                if (!transactionStarted)
                    return Failure("Nie można rozpocząć zapisu towaru.");

                // All items are loaded so IDs can be matched with IdEquals, ignoring case, rather
                // than by exact key.
                List<WarehouseItem> existingItems = _items.FindAll().ToList();
                WarehouseItem? existingItem = null;
                if (normalizedOriginalId != null)
                {
                    existingItem = existingItems.FirstOrDefault(existing => IdEquals(existing.Id, normalizedOriginalId));
                    if (existingItem == null)
                    {
                        _db.Rollback();
                        transactionStarted = false;
                        return Failure("Nie znaleziono towaru do edycji.");
                    }
                }

                // The item being edited does not count as a clash. Renaming "abc" to "ABC" passes,
                // but a new "ABC" fails while "abc" exists.
                bool idTaken = existingItems.Any(existing =>
                    IdEquals(existing.Id, item.Id) &&
                    (existingItem == null || !string.Equals(existing.Id, existingItem.Id, StringComparison.Ordinal)));
                if (idTaken)
                {
                    _db.Rollback();
                    transactionStarted = false;
                    return Failure("Towar o podanym ID już istnieje.");
                }

                DateTime now = DateTime.UtcNow;
                // Stores a copy, so the caller's object is never the stored document. The creation
                // time is kept from the edited item, or set to now for a new one.
                WarehouseItem storedItem = CopyForStorage(item);
                storedItem.CreatedAtUtc = existingItem?.CreatedAtUtc ?? now;
                storedItem.UpdatedAtUtc = now;

                // Insert for a new item, Update when the key is byte-for-byte unchanged, and
                // delete plus insert when the Id changed, even only in case ("abc" to "Abc"),
                // because the stored key differs.
                if (existingItem == null)
                {
                    _items.Insert(storedItem);
                }
                else if (string.Equals(existingItem.Id, storedItem.Id, StringComparison.Ordinal))
                {
                    _items.Update(storedItem);
                }
                else
                {
                    _items.Delete(existingItem.Id);
                    _items.Insert(storedItem);
                }

                _db.Commit();
                transactionStarted = false;
                // The caller's timestamps are updated only after a successful commit.
                item.CreatedAtUtc = storedItem.CreatedAtUtc;
                item.UpdatedAtUtc = storedItem.UpdatedAtUtc;
                return new WarehouseItemSaveResult(true, string.Empty);
            }
            catch (LiteException)
            {
                TryRollback(transactionStarted);
                return Failure("Nie udało się zapisać towaru. Sprawdź, czy ID jest unikalne.");
            }
            catch
            {
                TryRollback(transactionStarted);
                return Failure("Nie udało się zapisać towaru.");
            }
        }
    }

    public WarehouseItemSaveResult Delete(string id)
    {
        // A null id normalizes to empty and is rejected.
        string normalizedId = id?.Trim() ?? string.Empty;
        if (normalizedId.Length == 0)
            return Failure("ID towaru jest wymagane.");

        lock (_syncRoot)
        {
            ThrowIfDisposed();

            bool transactionStarted = false;
            try
            {
                transactionStarted = _db.BeginTrans();
                if (!transactionStarted)
                    return Failure("Nie można rozpocząć usuwania towaru.");

                // Found case-insensitively, then deleted by its exact stored key.
                WarehouseItem? existingItem = _items.FindAll().FirstOrDefault(item => IdEquals(item.Id, normalizedId));
                if (existingItem == null)
                {
                    _db.Rollback();
                    transactionStarted = false;
                    return Failure("Nie znaleziono towaru do usunięcia.");
                }

                if (!_items.Delete(existingItem.Id))
                {
                    _db.Rollback();
                    transactionStarted = false;
                    return Failure("Nie udało się usunąć towaru.");
                }

                _db.Commit();
                transactionStarted = false;
                return new WarehouseItemSaveResult(true, string.Empty);
            }
            catch (LiteException)
            {
                TryRollback(transactionStarted);
                return Failure("Nie udało się usunąć towaru.");
            }
            catch
            {
                TryRollback(transactionStarted);
                return Failure("Nie udało się usunąć towaru.");
            }
        }
    }

    /// <summary>
    /// Safe to call twice; the second call returns without touching the database.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;

            _db.Dispose();
            _disposed = true;
        }
    }

    private static IOrderedEnumerable<WarehouseItem> OrderItems(IEnumerable<WarehouseItem> items)
    {
        // Ties on name are broken by Id, ignoring case, so the order is stable.
        return items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Id, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IdEquals(string? left, string? right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsValidVatRate(WarehouseItem item)
    {
        // Numeric needs VatRate to be one of the listed values: 23 passes and 10 fails. The
        // non-numeric kinds need VatRate to be null, and any other enum value fails.
        return item.VatRateType switch
        {
            InvoiceModel.VatRateType.Numeric => item.VatRate is 22 or 23 or 3 or 5 or 4 or 8 or 7,
            InvoiceModel.VatRateType.Zwolniona or InvoiceModel.VatRateType.NiePodlegaI or InvoiceModel.VatRateType.Odwrotne or
                InvoiceModel.VatRateType.ZeroKr or InvoiceModel.VatRateType.ZeroWdt or
                InvoiceModel.VatRateType.ZeroEx or InvoiceModel.VatRateType.NiePodlegaII =>
                item.VatRate == null,
            _ => false
        };
    }

    private static WarehouseItem CopyForStorage(WarehouseItem item)
    {
        return new WarehouseItem
        {
            Id = item.Id,
            Name = item.Name,
            GtuCode = item.GtuCode,
            Unit = item.Unit,
            Description = item.Description,
            Price = item.Price,
            PriceBase = item.PriceBase,
            VatRateType = item.VatRateType,
            VatRate = item.VatRate,
            CreatedAtUtc = item.CreatedAtUtc,
            UpdatedAtUtc = item.UpdatedAtUtc
        };
    }

    private static WarehouseItemSaveResult Failure(string message)
    {
        return new WarehouseItemSaveResult(false, message);
    }

    /// <summary>
    /// Does nothing when no transaction is open, for example after an explicit rollback or commit.
    /// </summary>
    private void TryRollback(bool transactionStarted)
    {
        if (!transactionStarted)
            return;

        try
        {
            _db.Rollback();
        }
        catch
        {
            // The original storage error is more useful than a secondary rollback failure.
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}

/// <summary>
/// ErrorMessage is empty on success.
/// </summary>
public sealed record WarehouseItemSaveResult(bool Succeeded, string ErrorMessage);
