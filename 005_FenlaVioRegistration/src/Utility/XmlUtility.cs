namespace FenlaVio.Registration.Utility
{
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// XmlSerializer both ways: request bodies for the registration web API and the error bodies it answers with.
    /// </summary>
    public static class XmlUtility
    {
        public static string SerializeObject(object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
