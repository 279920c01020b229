// Stand-in for CrystalDecisions.Shared (the Crystal Reports runtime is not on NuGet): the option,
// parameter and connection types that BelroLor and FenlaVio use with the stand-in engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CrystalDecisions.Shared
{
    public class CrystalReportsException : Exception
    {
        public CrystalReportsException(string message) : base(message) { }
    }

    public enum PaperOrientation { DefaultPaperOrientation, Portrait, Landscape }

    /// <summary>Same numbers as System.Drawing.Printing.PaperSourceKind, so the printer's own sources can be matched.</summary>
    public enum PaperSource
    {
        Upper = 1, Lower = 2, Middle = 3, Manual = 4, Envelope = 5, EnvManual = 6, Auto = 7, Tractor = 8,
        SmallFormat = 9, LargeFormat = 10, LargeCapacity = 11, Cassette = 14, FormSource = 15,
    }

    public enum ReportObjectKind { TextObject, SubreportObject }

    public enum ParameterType { ReportParameter, ConnectionParameter, MetadataParameter }

    public enum DiscreteOrRangeKind { DiscreteValue, RangeValue, DiscreteAndRangeValue }

    public enum ParameterValueKind { NumberParameter, CurrencyParameter, BooleanParameter, DateParameter, StringParameter, DateTimeParameter, TimeParameter }

    public enum ExportDestinationType { DiskFile }

    /// <summary>
    /// There are only four formats, numbered 0 to 3. Crystal's ExportFormatType has many more
    /// members with other numbers, so only the names match it, not the values.
    /// </summary>
    public enum ExportFormatType { Excel, WordForWindows, HTML40, PortableDocFormat }

    public abstract class ParameterValue
    {
        public abstract bool IsRange { get; }
    }

    public class ParameterDiscreteValue : ParameterValue
    {
        public object Value { get; set; }
        public override bool IsRange => false;
    }

    public class ParameterRangeValue : ParameterValue
    {
        public object StartValue { get; set; }
        public object EndValue { get; set; }
        public override bool IsRange => true;
    }

    public class ParameterValues : IEnumerable
    {
        private readonly List<ParameterValue> values = new List<ParameterValue>();

        public ParameterValues() { }

        internal ParameterValues(IEnumerable<ParameterValue> values) { this.values.AddRange(values); }

        public int Count => values.Count;

        public void Add(ParameterValue value) => values.Add(value);

        public IEnumerator GetEnumerator() => values.GetEnumerator();

        internal IEnumerable<ParameterValue> Items => values;
    }

    /// <summary>A parameter as the report file defines it, with the values applied to it.</summary>
    public class ParameterField
    {
        public string Name { get; internal set; }
        public string PromptText { get; internal set; }
        public ParameterType ReportParameterType { get; internal set; }
        public bool EnableNullValue { get; internal set; }
        public bool EnableAllowMultipleValue { get; internal set; }
        public DiscreteOrRangeKind PromptingType { get; internal set; }
        public ParameterValueKind ParameterValueType { get; internal set; }
        public ParameterValues DefaultValues { get; } = new ParameterValues();
        /// <summary>
        /// The setter is internal here, while Crystal's CurrentValues can be set by callers. Adding
        /// to the returned collection still changes the applied values, without the checks that
        /// ApplyCurrentValues makes.
        /// </summary>
        public ParameterValues CurrentValues { get; internal set; } = new ParameterValues();
    }

    public class ParameterFields : IEnumerable
    {
        private readonly List<ParameterField> fields;

        internal ParameterFields(List<ParameterField> fields) { this.fields = fields; }

        public IEnumerator GetEnumerator() => fields.GetEnumerator();
    }

    public interface IConnectionInfo
    {
        string ServerName { get; }
        string DatabaseName { get; }
        string UserID { get; }
        string Password { get; }
        void SetConnection(string server, string database, string user, string password);
        void SetConnection(string server, string database, bool useIntegratedSecurity);
        void SetLogon(string user, string password);
    }

    public class ConnectionInfo : IConnectionInfo
    {
        public string ServerName { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string UserID { get; set; } = "";
        public string Password { get; set; } = "";
        public bool IntegratedSecurity { get; set; }

        public void SetConnection(string server, string database, string user, string password)
        {
            ServerName = server;
            DatabaseName = database;
            SetLogon(user, password);
        }

        public void SetConnection(string server, string database, bool useIntegratedSecurity)
        {
            ServerName = server;
            DatabaseName = database;
            IntegratedSecurity = useIntegratedSecurity;
        }

        public void SetLogon(string user, string password)
        {
            UserID = user;
            Password = password;
            IntegratedSecurity = false;
        }

        public override string ToString() =>
            $"server={ServerName}, database={DatabaseName}, " + (IntegratedSecurity ? "integrated security" : $"user={UserID}, password={(Password == "" ? "" : "set")}");
    }

    public class DataSourceConnections
    {
        private readonly List<IConnectionInfo> connections;

        internal DataSourceConnections(List<IConnectionInfo> connections) { this.connections = connections; }

        public int Count => connections.Count;

        public IConnectionInfo this[int index] => connections[index];
    }

    public class DiskFileDestinationOptions
    {
        public string DiskFileName { get; set; }
    }

    public class HTMLFormatOptions
    {
        public string HTMLBaseFolderName { get; set; }
        public string HTMLFileName { get; set; }
    }

    public class ExportOptions
    {
        public object ExportDestinationOptions { get; set; }
        public ExportDestinationType ExportDestinationType { get; set; }
        public ExportFormatType ExportFormatType { get; set; }
        public object FormatOptions { get; set; }
    }
}
