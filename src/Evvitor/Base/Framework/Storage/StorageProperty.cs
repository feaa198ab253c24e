using System.Text.RegularExpressions;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.Storage;

/// <summary>
///     Storage property is a single object associated to the storage expressed as key-value pair.
/// </summary>
[DotNetFrameworkXmlSerializer]
public class StorageProperty {
    /// <summary>
    ///     Initializes a new instance of the <see cref="StorageProperty" /> class.
    /// </summary>
    public StorageProperty() {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="StorageProperty" /> class.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    public StorageProperty(string key, string value) : this() {
        Key = key;
        Value = value;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="StorageProperty" /> class.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="displayName">The display name.</param>
    /// <param name="value">The value.</param>
    public StorageProperty(string key, string displayName, string value) : this(key, value) {
        DisplayName = displayName;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="StorageProperty" /> class.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="displayName">The display name.</param>
    /// <param name="value">The value.</param>
    /// <param name="isReadOnly">True if the value is read only.</param>
    public StorageProperty(string key, string displayName, string value, bool isReadOnly) : this(key, displayName,
        value) {
        IsReadOnly = isReadOnly;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="StorageProperty" /> class.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="displayName">The display name.</param>
    /// <param name="value">The value.</param>
    /// <param name="regex">The regex.</param>
    public StorageProperty(string key, string displayName, string value, string regex) : this(key, displayName, value,
        false) {
        // Goes through the four-argument constructor with isReadOnly false, so a property with a
        // pattern starts out editable.
        Regex = regex;
    }

    /// <summary>
    ///     Gets or sets the name of the display.
    /// </summary>
    /// <value>The name of the display.</value>
    public string DisplayName {
        get;
        set;
    }

    /// <summary>
    ///     Gets a value indicating whether this instance is read only.
    /// </summary>
    /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
    public bool IsReadOnly {
        get;
        set;
    }

    /// <summary>
    ///     Gets or sets the key.
    /// </summary>
    /// <value>The key.</value>
    public string Key {
        get;
        set;
    }

    /// <summary>
    ///     Gets the regex.
    /// </summary>
    /// <value>The regex.</value>
    public string Regex {
        get;
        set;
    }

    /// <summary>
    ///     Gets or sets the value.
    /// </summary>
    /// <value>The value.</value>
    public string Value {
        get;
        set;
    }

    /// <summary>
    ///     Validates the current value against regex.
    /// </summary>
    /// <returns>
    ///     <see langword="true" /> if the value is valid; otherwise <see langword="false" />.
    /// </returns>
    public bool Validate() {
        // Runs the same checks on the stored value, so a read-only property always reports false
        // here too.
        return Validate(Value);
    }

    /// <summary>
    ///     Validates a value against regex.
    /// </summary>
    /// <param name="newValue">The new value to test.</param>
    /// <returns>
    ///     <see langword="true" /> if the value is valid; otherwise <see langword="false" />.
    /// </returns>
    public bool Validate(string newValue) {
        // A read-only property rejects every value, even one matching the pattern, so callers
        // cannot use Validate to approve a change to it.
        if (IsReadOnly) {
            return false;
        }

        // A null, empty or whitespace pattern means no restriction, so any value, including null,
        // passes.
        if (string.IsNullOrWhiteSpace(Regex)) {
            return true;
        }

        // The pattern is matched anywhere in the value unless it carries its own anchors. A null
        // value with a non-empty pattern makes Regex.IsMatch throw ArgumentNullException rather
        // than return false.
        return System.Text.RegularExpressions.Regex.IsMatch(newValue, Regex);
    }
}
