/*
 * Stores one localized string for a key and a locale; the key and locale are fixed after
 * construction, and Update replaces the value unconditionally, without checking whether it
 * changed.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

[Table("Translation", Schema = "Pelrilia")]
public class Translation : AuditableEntity, IAggregateRoot
{
    private Translation() { } // EF Constructor

    public Translation(string key, string locale, string value)
    {
        Key = key;
        Locale = locale;
        Value = value;
    }

    [Column("key")]
    public string Key { get; private set; } = null!;

    [Column("locale")]
    public string Locale { get; private set; } = null!;

    [Column("value")]
    public string Value { get; private set; } = null!;

    public Translation Update(string value)
    {
        Value = value;
        return this;
    }
}
