/*
 * Converts control messages to and from compact XML strings, and extracts the enabled backup
 * modules from a backup info document. Every decoder goes through the shared Parse, which screens
 * the text, loads it with DTDs prohibited and a character cap, and then checks the root element
 * name. Any deviation becomes the single format exception. Encoders build one element and
 * serialize it unindented, and each value they write reads back through the matching decoder.
 * Module parsing walks the enabled module elements and resolves each field from a prioritized list
 * of attribute, child or item names.
 */
using System.Xml;
using System.Xml.Linq;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Huawei;

public sealed record HuaweiHiSuiteFileEntry(string RelativePath, long ExpectedBytes);
public sealed record HuaweiHiSuiteBackupStatus(HuaweiHiSuiteBackupState State,IReadOnlyList<HuaweiHiSuiteFileEntry> Files);
public sealed record HuaweiHiSuiteBackupModuleInfo(
    string ModuleName,string? PackageName,string FileName,long SizeBytes,bool IsAppDataTar);
/// <summary>
/// The constructor's message also serves as ReasonCode, so callers see either the generic format
/// text or a specific one such as the module limit.
/// </summary>
public sealed class HuaweiHiSuiteXmlException : FormatException {
    private readonly string reason;
    internal HuaweiHiSuiteXmlException(string message):base(message) {reason=message;}
    public string ReasonCode => reason;
}

public static class HuaweiHiSuiteXmlCodec {
    /// <summary>
    /// Caps the reader's character count and the number of modules accepted from one info document.
    /// </summary>
    internal const int MaxDocumentChars=4*1024*1024,MaxModuleCount=50_000;
    /// <summary>
    /// An undefined enum value throws before anything is serialized.
    /// </summary>
    public static string EncodeRequest(HuaweiHiSuiteControlRequest request) {
        XName root="request"; XName action="action";
        var value=request switch {
            HuaweiHiSuiteControlRequest.ProbeDevice=>"probe-device",
            HuaweiHiSuiteControlRequest.QueryAuthorization=>"query-authorization",
            HuaweiHiSuiteControlRequest.StartBackup=>"start-backup",
            HuaweiHiSuiteControlRequest.QueryBackup=>"query-backup",
            _=>throw new ArgumentOutOfRangeException(nameof(request))
        };
        return SerializeDocument(new XElement(root,new XAttribute(action,value)));
    }
    public static HuaweiHiSuiteControlRequest DecodeRequest(string xml)=>
        Parse(xml,"request").Attribute("action")?.Value switch {
            "probe-device"=>HuaweiHiSuiteControlRequest.ProbeDevice,
            "query-authorization"=>HuaweiHiSuiteControlRequest.QueryAuthorization,
            "start-backup"=>HuaweiHiSuiteControlRequest.StartBackup,
            "query-backup"=>HuaweiHiSuiteControlRequest.QueryBackup,
            _=>throw Invalid()
        };
    /// <summary>
    /// XAttribute writes bools as lowercase true/false, which Boolean accepts on the way back.
    /// </summary>
    public static string EncodeDeviceProbe(HuaweiHiSuiteDeviceProbe probe)=>
        SerializeDocument(new XElement("probe",
            new XAttribute("online",probe.IsOnline),new XAttribute("authorized",probe.IsAuthorized)));
    public static HuaweiHiSuiteDeviceProbe DecodeDeviceProbe(string xml) {
        var z=Parse(xml,"probe"); return new(Boolean(z,"online"),Boolean(z,"authorized")); }
    public static string EncodeAuthorization(bool authorized)=>
        SerializeDocument(new XElement("authorization",new XAttribute("authorized",authorized)));
    public static bool DecodeAuthorization(string xml)=>Boolean(Parse(xml,"authorization"),"authorized");

    public static string EncodeBackupStatus(HuaweiHiSuiteBackupStatus backup) {
        // Pending travels as "empty" on the wire, and DecodeBackupStatus maps "empty" back to
        // Pending.
        var state=backup.State switch { HuaweiHiSuiteBackupState.Pending=>"empty",
            HuaweiHiSuiteBackupState.Ready=>"ready",
            HuaweiHiSuiteBackupState.Failed=>"failed",
            _=>throw new ArgumentOutOfRangeException("backup-status") };
        return SerializeDocument(new XElement("backup-status",
            new XAttribute("state",state),backup.Files.Select(f=>new XElement("file",
                new XAttribute("relative-path",f.RelativePath),new XAttribute("size",f.ExpectedBytes)))));
    }
    public static HuaweiHiSuiteBackupStatus DecodeBackupStatus(string xml) {
        var root=Parse(xml,"backup-status");
        var state=root.Attribute("state")?.Value switch { "empty"=>HuaweiHiSuiteBackupState.Pending,
            "ready"=>HuaweiHiSuiteBackupState.Ready,
            "failed"=>HuaweiHiSuiteBackupState.Failed,
            _=>throw Invalid() };
        var files=new List<HuaweiHiSuiteFileEntry>();
        // Only direct children are checked, and text nodes are ignored. Every child must be a leaf
        // file element with a path and a size. NumberStyles.None rejects signs and whitespace, so
        // a size of "-5" or " 5" fails the whole message.
        foreach (var entry in root.Elements()) {
            var path=(string?)entry.Attribute("relative-path");
            if (entry.Name!="file" || entry.HasElements || path is null ||
                !long.TryParse((string?)entry.Attribute("size"),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,out var size))
                throw Invalid();
            files.Add(new(path,size));
        }
        return new(state,files.AsReadOnly());
    }
    public static IReadOnlyList<HuaweiHiSuiteBackupModuleInfo> ParseBackupInfoXml(string xml) {
        var document=Parse(xml); var result=new List<HuaweiHiSuiteBackupModuleInfo>();
        if (document.Root is null) return result.AsReadOnly();
        // DescendantsAndSelf counts enabled modules at any depth, including the root itself.
        foreach (var element in document.Root.DescendantsAndSelf()) {
            if (!IsModuleElement(element)) continue;
            // The count is checked before adding, so the 50,001st module throws.
            if (result.Count>=MaxModuleCount) throw new HuaweiHiSuiteXmlException("Too many modules.");
            var fileName=ReadString(element,FileNameAttributes)?.Trim();
            // A file name is required. An attribute present but empty trims to "" and fails the
            // length rule.
            if (fileName is null || !IsBackupFilePath(fileName)) throw Invalid();
            var sizeText=ReadString(element,SizeAttributes)?.Trim();
            // An absent or blank size reads as 0. A size that is present must be plain
            // non-negative digits.
            long size=0;
            if (!string.IsNullOrEmpty(sizeText) &&
                !long.TryParse(sizeText,System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,out size))
                throw Invalid();
            var moduleName=ReadString(element,ModuleAttributes)?.Trim();
            var packageName=ReadString(element,PackageAttributes)?.Trim();
            // For example, <module enable="true" name="a_appdata.tar"/> gives module and file name
            // both "a_appdata.tar", because "name" is in both lists. It also gives size 0, a null
            // package and IsAppDataTar true.
            result.Add(new(string.IsNullOrEmpty(moduleName)?fileName:moduleName,
                string.IsNullOrEmpty(packageName)?null:packageName,fileName,size,
                fileName.EndsWith("_appdata.tar",StringComparison.OrdinalIgnoreCase)));
        }
        return result.AsReadOnly();
    }

    internal static XDocument Parse(string xml) {
        if (xml is null) throw Invalid();
        // This substring screen runs before the reader and ignores case. It rejects these markers
        // even inside comments or CDATA.
        if (xml.Contains("<!DOCTYPE",StringComparison.OrdinalIgnoreCase) ||
            xml.Contains("<!ENTITY",StringComparison.OrdinalIgnoreCase)) throw new HuaweiHiSuiteXmlException("DOCTYPE/ENTITY is forbidden.");
        // Reader failures, including exceeding MaxCharactersInDocument, arrive as XmlException and
        // are rethrown as the format exception.
        try { using var reader=new StringReader(xml);
            // A null resolver and a zero entity budget back up the DTD prohibition.
            var settings=new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,
                MaxCharactersFromEntities=0,MaxCharactersInDocument=MaxDocumentChars };
            using var xr=XmlReader.Create(reader,settings); return XDocument.Load(xr);
        } catch (XmlException) { throw Invalid(); }
    }
    private static XElement Parse(string xml,string expected) {
        // A missing root, a different name, or a namespaced root all throw, because a plain string
        // converts to a namespace-less XName.
        var root=Parse(xml).Root; if (root?.Name!=expected) throw Invalid(); return root; }
    /// <summary>
    /// Array order is priority order: earlier names win in ReadString.
    /// </summary>
    private static readonly string[] ModuleAttributes=["module","moduleName","type","name"];
    private static readonly string[] PackageAttributes=["app","packageName","package","pkg"];
    private static readonly string[] FileNameAttributes=["fileName","path","file","name","relative-path"];
    private static readonly string[] SizeAttributes=["sizeByte","fileSize","fileSizeLong","size","sizeBytes"];
    private static bool IsModuleElement(XElement element)=>
        element.Name=="module" && string.Equals((string?)element.Attribute("enable"),
            "true",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// For each candidate name in turn, checks the element's attributes first and then its
    /// children, all case-insensitively. Only after a name finds nothing does it move to the next.
    /// </summary>
    private static string? ReadString(XElement element,IReadOnlyList<string> names) {
        foreach (var name in names) {
            // A matching attribute is returned even when blank, so it hides later candidates and
            // child elements.
            foreach (var attribute in element.Attributes()) if (string.Equals(attribute.Name.LocalName,name,StringComparison.OrdinalIgnoreCase)) return attribute.Value;
            foreach (var child in element.Elements()) {
                // Children named item match by their name attribute rather than their own tag.
                if (child.Name=="item") {
                    if (!string.Equals((string?)child.Attribute("name"),name,StringComparison.OrdinalIgnoreCase)) continue;
                }
                else if (!string.Equals(child.Name.LocalName,name,StringComparison.OrdinalIgnoreCase)) continue;
                // A blank child is skipped, so a later child with the same name can still supply
                // the value.
                if (CleanText(child) is { } text && !string.IsNullOrWhiteSpace(text)) return text;
            }
        }
        return null;
    }
    /// <summary>
    /// Looks for the value attribute, then the append attribute, then the last append child's
    /// attributes or leaf text, and finally the element's own text.
    /// </summary>
    private static string? CleanText(XElement element) {
        var text=(string?)element.Attribute("value") ?? (string?)element.Attribute("append");
        if (!string.IsNullOrWhiteSpace(text)) return text;
        var last=element.Elements().LastOrDefault(child=>
            string.Equals(child.Name.LocalName,"append",StringComparison.OrdinalIgnoreCase));
        if (last is not null) {
            var lastText=(string?)last.Attribute("value") ?? (string?)last.Attribute("append");
            if (!string.IsNullOrWhiteSpace(lastText)) return lastText;
            // An append child with no attributes and no children yields its text, possibly empty.
            if (!last.HasElements) return last.Value;
        }
        // An element with child elements and no usable append yields null rather than concatenated
        // text.
        return element.HasElements ? null : element.Value;
    }
    private static bool IsBackupFilePath(string fileName) {
        // Accepts only relative names of 1 to 512 characters without control characters. Any "..",
        // even inside "a..b", is rejected.
        if (fileName.Length<1 || fileName.Length>512 || fileName.Any(char.IsControl) ||
            fileName[0] is '/' or '\\' || fileName.Contains("..",
            StringComparison.Ordinal)) return false;
        return true;
    }
    private static bool Boolean(XElement element,string name) {
        // Matching is exact and case-sensitive, so "True" or a missing attribute throws.
        return (string?)element.Attribute(name) switch { "true"or"1"=>true,"false"or"0"=>false,_=>throw Invalid() };
    }
    /// <summary>
    /// Produces one line with no XML declaration.
    /// </summary>
    private static string SerializeDocument(XElement root)=>
        root.ToString(SaveOptions.DisableFormatting);
    /// <summary>
    /// All format failures share this message, so callers cannot tell which check failed.
    /// </summary>
    private static HuaweiHiSuiteXmlException Invalid()=>new("XML payload is not in the HiSuite format.");
}
