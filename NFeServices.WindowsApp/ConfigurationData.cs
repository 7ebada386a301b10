/*
 * Holds editable configuration entries in an ObservableCollection, which raises change
 * notifications when entries are added or removed. Each item pairs a key and value with an
 * optional regular expression, a type tag, a display name and a read-only flag. The internal
 * constructors form a chain, and each one delegates to the overload with one fewer argument before
 * setting its own field. getValidationError decides whether a proposed value may replace the
 * current one.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace NFeServices.WindowsApp
{
    public class ConfigurationData : ObservableCollection<ConfigurationItem>
    {

    }

    public class ConfigurationItem
    {
        public string ConfigurationKey { get; set; }
        public string FriendlyName { get; set; }
        public string ConfigurationValue { get; set; }
        public string ValidationExpression { get; set; }

        public string ConfigType { get; set; }
        public bool isReadOnly { get; set; }

        /// <summary>
        /// Leaves every string property null and isReadOnly false; the other constructors are
        /// internal.
        /// </summary>
        public ConfigurationItem() { }

        /// <summary>
        /// Null when newValue may be saved; otherwise why not: the item is read-only, or the value
        /// fails its non-empty ValidationExpression.
        /// </summary>
        internal string getValidationError(string newValue)
        {
            // The read-only check comes first, so a read-only item is rejected even when the new
            // value matches its expression.
            if (isReadOnly)
                return string.Format("A configuração \"{0}\" não pode ser alterada.", FriendlyName);
            // A null or empty expression accepts any value. Regex.IsMatch succeeds on a match
            // anywhere in the string unless the pattern is anchored, so "\d+" accepts "a1b". A
            // null newValue with a non-empty expression makes Regex.IsMatch throw.
            if (!string.IsNullOrEmpty(ValidationExpression) && !Regex.IsMatch(newValue, ValidationExpression))
                return string.Format("O valor \"{0}\" não é válido para \"{1}\".", newValue, FriendlyName);
            return null;
        }

        internal ConfigurationItem(string key, string value)
        {
            ConfigurationKey = key;
            ConfigurationValue = value;
        }

        internal ConfigurationItem(string key, string value, string validationExpression)
            : this(key, value)
        {
            this.ValidationExpression = validationExpression;
        }

        internal ConfigurationItem(string key, string value, string validationExpression, string configType)
            : this(key, value, validationExpression)
        {
            this.ConfigType = configType;
        }

        internal ConfigurationItem(string key, string value, string validationExpression, string configType, string friendlyName)
            : this(key, value, validationExpression, configType)
        {
            this.FriendlyName = friendlyName;
        }

        /// <summary>
        /// This is the fullest overload: key and value are set first, then the expression, type,
        /// friendly name and read-only flag in that order.
        /// </summary>
        internal ConfigurationItem(string key, string value, string validationExpression, string configType, string friendlyName, bool readOnly)
            : this(key, value, validationExpression, configType, friendlyName)
        {
            this.isReadOnly = readOnly;
        }
    }
}
