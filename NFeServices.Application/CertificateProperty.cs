/*
 * A mutable key-value pair with an untyped object value; the parameterless constructor lets
 * serializers create it.
 */
namespace NFeServices.Application
{
    public class CertificateProperty
    {
        public string Key { get; set; }
        public object Value { get; set; }

        public CertificateProperty() { }
        public CertificateProperty(string key, object value)
        {
            Key = key;
            Value = value;
        }
    }
}
