namespace FenlaVio.Registration.Web.Http
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// The error body that the registration web API answers with on failure: &lt;Error&gt;&lt;Message&gt;...&lt;/Message&gt;&lt;/Error&gt;.
    /// </summary>
    [Serializable]
    [XmlRoot("Error")]
    public class HttpError
    {
        public string Message { get; set; }
    }
}
