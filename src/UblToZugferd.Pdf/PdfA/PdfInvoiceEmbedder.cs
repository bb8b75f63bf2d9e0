using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using s2industries.ZUGFeRD;
using UblToZugferd.Engine.Io;

namespace UblToZugferd.PdfA;

/// <summary>
/// Turns a plain PDF into a ZUGFeRD / Factur-X PDF/A-3: the CII XML is attached as an associated file
/// (AFRelationship Alternative) and described in the XMP metadata.
/// </summary>
public static class PdfInvoiceEmbedder
{
    /// <summary>The attachment name for a profile: xrechnung.xml for XRechnung, else factur-x.xml.</summary>
    private static string AttachmentName(Profile profile) => profile == Profile.XRechnung ? "xrechnung.xml" : "factur-x.xml";

    public static byte[] EmbedDescriptor(byte[] pdf, InvoiceDescriptor descriptor, EmbedOptions options)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(options);
        return EmbedXml(pdf, InvoiceWriter.WriteCii(descriptor, options.Profile, options.Version), options);
    }

    public static byte[] EmbedXml(byte[] pdf, byte[] xml, EmbedOptions options)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(xml);
        ArgumentNullException.ThrowIfNull(options);
        var name = AttachmentName(options.Profile);

        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        document.SetPdfA();

        var modified = new PdfString("D:" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z");
        var file = new PdfDictionary(document);
        file.Elements["/Type"] = new PdfName("/EmbeddedFile");
        file.Elements["/Subtype"] = new PdfName("/text/xml");
        var parameters = new PdfDictionary(document);
        parameters.Elements["/ModDate"] = modified;
        parameters.Elements["/Size"] = new PdfInteger(xml.Length);
        file.Elements["/Params"] = parameters;
        file.CreateStream(xml);
        document.Internals.AddObject(file);

        var references = new PdfDictionary(document);
        references.Elements["/F"] = file.Reference;
        references.Elements["/UF"] = file.Reference;
        var spec = new PdfDictionary(document);
        spec.Elements["/Type"] = new PdfName("/Filespec");
        spec.Elements["/F"] = new PdfString(name);
        spec.Elements["/UF"] = new PdfString(name);
        spec.Elements["/Desc"] = new PdfString("Invoice XML (" + options.Profile + ")");
        spec.Elements["/AFRelationship"] = new PdfName("/Alternative");
        spec.Elements["/EF"] = references;
        document.Internals.AddObject(spec);

        var embedded = new PdfDictionary(document);
        embedded.Elements["/Names"] = new PdfArray(document, new PdfString(name), spec.Reference!);
        var names = new PdfDictionary(document);
        names.Elements["/EmbeddedFiles"] = embedded;
        document.Internals.Catalog.Elements["/Names"] = names;
        document.Internals.Catalog.Elements["/AF"] = new PdfArray(document, spec.Reference!);

        using var pdfA = new MemoryStream();
        document.Save(pdfA);
        return WithMetadata(pdfA.ToArray(), Xmp(name, options.Profile));
    }

    /// <summary>
    /// Replaces the XMP metadata that PDFsharp writes on every save with the PDF/A-3 and Factur-X metadata,
    /// as an incremental update of the metadata object the catalog names.
    /// </summary>
    private static byte[] WithMetadata(byte[] pdf, string xmp)
    {
        var text = Encoding.Latin1.GetString(pdf);
        var number = Regex.Match(text, @"/Metadata (\d+) 0 R").Groups[1].Value;
        var trailer = Regex.Matches(text, @"trailer\s*(<<.*?>>).*?startxref\s*(\d+)", RegexOptions.Singleline)[^1];
        var content = Encoding.UTF8.GetBytes(xmp);

        using var output = new MemoryStream();
        output.Write(pdf);
        var offset = output.Length;
        void Write(string value) => output.Write(Encoding.Latin1.GetBytes(value));
        Write($"{number} 0 obj\n<</Type/Metadata/Subtype/XML/Length {content.Length}>>\nstream\n");
        output.Write(content);
        Write("\nendstream\nendobj\n");
        var xref = output.Length;
        var dictionary = Regex.Replace(trailer.Groups[1].Value, @"/Prev \d+", string.Empty);
        Write($"xref\n0 1\n0000000000 65535 f \n{number} 1\n{offset:D10} 00000 n \n");
        Write($"trailer\n{dictionary[..^2]}/Prev {trailer.Groups[2].Value}>>\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>PDF/A-3B identification and the Factur-X extension schema with its properties.</summary>
    private static string Xmp(string fileName, Profile profile)
    {
        var level = profile == Profile.XRechnung ? "XRECHNUNG" : "BASIC";
        return $$"""
            <?xpacket begin="﻿" id="W5M0MpCehiHzreSzNTczkc9d"?>
            <x:xmpmeta xmlns:x="adobe:ns:meta/">
              <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
                <rdf:Description rdf:about="" xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/">
                  <pdfaid:part>3</pdfaid:part>
                  <pdfaid:conformance>B</pdfaid:conformance>
                </rdf:Description>
                <rdf:Description rdf:about="" xmlns:fx="urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#">
                  <fx:DocumentType>INVOICE</fx:DocumentType>
                  <fx:DocumentFileName>{{fileName}}</fx:DocumentFileName>
                  <fx:Version>1.0</fx:Version>
                  <fx:ConformanceLevel>{{level}}</fx:ConformanceLevel>
                </rdf:Description>
                <rdf:Description rdf:about="" xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/"
                    xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#" xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#">
                  <pdfaExtension:schemas>
                    <rdf:Bag>
                      <rdf:li rdf:parseType="Resource">
                        <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
                        <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
                        <pdfaSchema:prefix>fx</pdfaSchema:prefix>
                        <pdfaSchema:property>
                          <rdf:Seq>
                            {{Property("DocumentFileName", "name of the embedded XML invoice file")}}
                            {{Property("DocumentType", "INVOICE")}}
                            {{Property("Version", "version of the Factur-X XML schema")}}
                            {{Property("ConformanceLevel", "conformance level of the embedded XML invoice")}}
                          </rdf:Seq>
                        </pdfaSchema:property>
                      </rdf:li>
                    </rdf:Bag>
                  </pdfaExtension:schemas>
                </rdf:Description>
              </rdf:RDF>
            </x:xmpmeta>
            <?xpacket end="w"?>
            """;
    }

    private static string Property(string name, string description)
        => $"<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>{name}</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>{description}</pdfaProperty:description></rdf:li>";
}
