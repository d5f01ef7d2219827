/*
 * Declares a dual COM interface, callable through its vtable or through IDispatch, whose members
 * other than FakeQt take a folder name and clip XML, in a general form and three named variants.
 */
using System.Runtime.InteropServices;
using System.Xml;

namespace IxmeZo.Mseries.QtCreator
{
    /// <summary>
    /// COM interface of XmlToQt: makes the QuickTime reference movie of a clip from its XML.
    /// </summary>
    [Guid("2B1F6C0E-5A47-4C55-9E0B-6B0F7A3C2D91"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IXmlToQt
    {
        /// <summary>
        /// These four methods take the XML as raw text; the four after them take it as an already
        /// loaded XmlDocument, with the same folder argument.
        /// </summary>
        void CreateQtMovieFromXmlString(string folderName, string xml);
        void AuroraCreateQtMovieFromXmlString(string folderName, string xml);
        void K2CreateQtMovieFromXmlString(string folderName, string xml);
        void SummitCreateQtMovieFromXmlString(string folderName, string xml);
        void CreateQtMovieFromXml(string folderName, XmlDocument xmlDoc);
        void AuroraCreateQtMovieFromXml(string folderName, XmlDocument xmlDoc);
        void K2CreateQtMovieFromXml(string folderName, XmlDocument xmlDoc);
        void SummitCreateQtMovieFromXml(string folderName, XmlDocument xmlDoc);
        void FakeQt();
    }
}
