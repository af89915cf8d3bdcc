// Stand-in for the OPC UA SDK's built-in types (namespace Opc.Ua): only the members that this
// project calls, since no registry here serves the SDK. The README names it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Opc.Ua
{
    public enum BuiltInType
    {
        Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9,
        Float = 10, Double = 11, String = 12, DateTime = 13, Guid = 14, ByteString = 15, StatusCode = 19,
        LocalizedText = 21, ExtensionObject = 22, DataValue = 23, Variant = 24, DiagnosticInfo = 25,
        Number = 26, Integer = 27, UInteger = 28, Enumeration = 29
    }

    public enum NodeClass { Object = 1, Variable = 2, Method = 4 }

    public enum TimestampsToReturn { Both = 2, Neither = 3 }

    public enum BrowseDirection { Forward = 0 }

    public enum ApplicationType { Client = 1 }

    public static class Attributes
    {
        public const uint Value = 13;
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId HierarchicalReferences = new NodeId(33);
    }

    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint Bad = 0x80000000;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadCommunicationError = 0x80050000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadArgumentsMissing = 0x80760000;
    }

    /// <summary>An OPC UA status code: the top two bits tell good, uncertain or bad.</summary>
    [Serializable]
    public struct StatusCode
    {
        public StatusCode(uint code) { Code = code; }
        public uint Code { get; set; }

        public static implicit operator StatusCode(uint code) { return new StatusCode(code); }
        public static bool IsGood(StatusCode code) { return (code.Code & 0xC0000000) == 0; }
        public static bool IsBad(StatusCode code) { return (code.Code & 0x80000000) != 0; }
        public static bool IsNotBad(StatusCode code) { return !IsBad(code); }
        public static bool IsNotGood(StatusCode code) { return !IsGood(code); }
        public static bool IsUncertain(StatusCode code) { return (code.Code & 0xC0000000) == 0x40000000; }

        public override string ToString()
        {
            uint code = Code & 0xFFFF0000;
            var field = typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => (uint)f.GetValue(null) == code);
            return field != null ? field.Name : string.Format("0x{0:X8}", Code);
        }
    }

    /// <summary>A node id, kept in its text form: "i=85", "ns=2;s=Device.Int32".</summary>
    [Serializable]
    public class NodeId
    {
        /// <summary>
        /// This stub does not override Equals or ==, so two NodeIds with the same text compare
        /// unequal, unlike the SDK's NodeId, which compares by value.
        /// </summary>
        readonly string text;
        public NodeId(uint value) { text = "i=" + value; }
        public NodeId(string text) { this.text = text.StartsWith("ns=0;") ? text.Substring(5) : text; }

        public static implicit operator NodeId(uint value) { return new NodeId(value); }
        public override string ToString() { return text; }
    }

    [Serializable]
    public class ExpandedNodeId
    {
        public ExpandedNodeId(NodeId nodeId) { Id = nodeId; }
        NodeId Id { get; }

        public static implicit operator ExpandedNodeId(NodeId nodeId) { return new ExpandedNodeId(nodeId); }
        public static implicit operator ExpandedNodeId(uint value) { return new ExpandedNodeId(new NodeId(value)); }
        public static explicit operator NodeId(ExpandedNodeId nodeId) { return nodeId?.Id; }
    }

    [Serializable]
    public class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }
        public string Text { get; }
    }

    [Serializable]
    public struct Variant
    {
        public Variant(object value) { Value = value; }
        public object Value { get; }
    }

    /// <summary>A value with its status and timestamps.</summary>
    [Serializable]
    public class DataValue
    {
        public object Value { get; set; }
        public Variant WrappedValue { get { return new Variant(Value); } }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public override string ToString() { return Value?.ToString(); }
    }

    [Serializable]
    public class DiagnosticInfo { }

    /// <summary>A multi-dimensional array value.</summary>
    public class Matrix
    {
        public Matrix(Array elements) { Elements = elements; }
        public Array Elements { get; }
    }

    /// <summary>The built-in type and value rank of a value: -1 for a scalar, 1 for an array.</summary>
    public class TypeInfo
    {
        static readonly Dictionary<Type, BuiltInType> Types = new Dictionary<Type, BuiltInType>
        {
            { typeof(bool), BuiltInType.Boolean }, { typeof(sbyte), BuiltInType.SByte }, { typeof(byte), BuiltInType.Byte },
            { typeof(short), BuiltInType.Int16 }, { typeof(ushort), BuiltInType.UInt16 }, { typeof(int), BuiltInType.Int32 },
            { typeof(uint), BuiltInType.UInt32 }, { typeof(long), BuiltInType.Int64 }, { typeof(ulong), BuiltInType.UInt64 },
            { typeof(float), BuiltInType.Float }, { typeof(double), BuiltInType.Double }, { typeof(string), BuiltInType.String },
            { typeof(DateTime), BuiltInType.DateTime }, { typeof(Guid), BuiltInType.Guid }, { typeof(byte[]), BuiltInType.ByteString },
            { typeof(StatusCode), BuiltInType.StatusCode }, { typeof(LocalizedText), BuiltInType.LocalizedText },
        };

        public BuiltInType BuiltInType { get; private set; }
        public int ValueRank { get; private set; }

        public static TypeInfo Construct(object value)
        {
            if (value is Matrix matrix)
                return new TypeInfo { BuiltInType = Of(matrix.Elements.GetType().GetElementType()), ValueRank = matrix.Elements.Rank };
            Type type = value?.GetType();
            if (type != null && type.IsArray && type != typeof(byte[]))
                return new TypeInfo { BuiltInType = Of(type.GetElementType()), ValueRank = 1 };
            return new TypeInfo { BuiltInType = Of(type), ValueRank = -1 };
        }

        static BuiltInType Of(Type type)
        {
            // Types missing from the table, NodeId among them, give Null in this stub; the SDK's
            // TypeInfo maps NodeId, ExpandedNodeId, QualifiedName and others to their own built-in
            // types.
            return type != null && Types.TryGetValue(type, out BuiltInType builtInType) ? builtInType : BuiltInType.Null;
        }
    }

    /// <summary>An index range of an array: a single index, or Begin to End.</summary>
    public struct NumericRange
    {
        public static readonly NumericRange Empty = new NumericRange(-1);

        public NumericRange(int index) : this(index, -1) { }
        public NumericRange(int begin, int end) { Begin = begin; End = end; }
        public int Begin { get; }
        public int End { get; }

        public static bool operator ==(NumericRange a, NumericRange b) { return a.Begin == b.Begin && a.End == b.End; }
        public static bool operator !=(NumericRange a, NumericRange b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is NumericRange other && this == other; }
        public override int GetHashCode() { return Begin ^ (End << 16); }
        public override string ToString() { return End < 0 ? Begin.ToString() : Begin + ":" + End; }
    }

    public static class Utils
    {
        public static object Clone(object value)
        {
            // Only ICloneable values are copied here, and arrays only shallowly, so their elements
            // are shared; any other reference value comes back as the same object, while the SDK's
            // Utils.Clone copies deeper.
            return value is ICloneable cloneable ? cloneable.Clone() : value;
        }
    }

    public class ServiceResult
    {
        public ServiceResult(StatusCode code) { StatusCode = code; }
        public StatusCode StatusCode { get; }
        public static bool IsBad(ServiceResult result) { return result != null && StatusCode.IsBad(result.StatusCode); }
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(uint code, string message) : base(new StatusCode(code) + ": " + message) { }
    }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public NumericRange ParsedIndexRange { get; set; }
    }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public NumericRange ParsedIndexRange { get; set; }
        public DataValue Value { get; set; } = new DataValue();
    }

    [Serializable]
    public class ReferenceDescription
    {
        public ExpandedNodeId NodeId { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }
    }

    public class CallMethodRequest
    {
        public NodeId ObjectId { get; set; }
        public NodeId MethodId { get; set; }
        public VariantCollection InputArguments { get; set; }
    }

    public class CallMethodResult
    {
        public StatusCode StatusCode { get; set; }
        public VariantCollection OutputArguments { get; set; } = new VariantCollection();
    }

    [Serializable]
    public class ApplicationDescription
    {
        public LocalizedText ApplicationName { get; set; }
        public StringCollection DiscoveryUrls { get; set; } = new StringCollection();
    }

    public class RequestHeader { }
    public class ResponseHeader { }
    public class ViewDescription { }

    public class ReadValueIdCollection : List<ReadValueId> { }
    public class DataValueCollection : List<DataValue> { }
    public class DiagnosticInfoCollection : List<DiagnosticInfo> { }
    public class WriteValueCollection : List<WriteValue> { }
    public class StatusCodeCollection : List<StatusCode> { }
    public class VariantCollection : List<Variant> { }
    public class CallMethodRequestCollection : List<CallMethodRequest> { }
    public class CallMethodResultCollection : List<CallMethodResult> { }
    public class ReferenceDescriptionCollection : List<ReferenceDescription> { }
    public class ApplicationDescriptionCollection : List<ApplicationDescription> { }

    [Serializable]
    public class StringCollection : List<string>
    {
        public StringCollection() { }
        public StringCollection(IEnumerable<string> items) : base(items) { }
    }

    /// <summary>Checks that a service answered each item of its request.</summary>
    public static class ClientBase
    {
        public static void ValidateResponse(IList response, IList request)
        {
            if (response == null || response.Count != request.Count)
                throw new ServiceResultException(StatusCodes.BadUnexpectedError, "The response does not answer each item of the request.");
        }

        public static void ValidateDiagnosticInfos(DiagnosticInfoCollection response, IList request)
        {
            if (response != null && response.Count > 0 && response.Count != request.Count)
                throw new ServiceResultException(StatusCodes.BadUnexpectedError, "The diagnostics do not match the request.");
        }
    }
}
