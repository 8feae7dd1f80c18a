/*
 * Builds a one-line JSON string that gives a source file's format and the image types its pages
 * can be rendered to, using only the file extension. The lowercased extension, without its dot, is
 * offered to the conversion services from the service locator. Support from the document, vector,
 * PDF, HTML or email service yields "jpeg,png,svg". Support from the raster service alone yields
 * "jpeg,png". An extension no service claims also falls back to "jpeg,png,svg".
 */
using System;
using MiveNia;

namespace Service.Domain
{
    internal class DocumentAttributesCreator:IDocumentAttributesCreator
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private IServiceLocator serviceLocator;

        public DocumentAttributesCreator(IServiceLocator serviceLocator)
        {
            this.serviceLocator = serviceLocator;
        }

        public string CreateDocumentAttributes(string sourceDocumentFileName)
        {
            string attributes = null;

            // GetExtension keeps the dot, so "Report.DOCX" gives ".docx"; a name with no extension
            // gives an empty string, which skips the trim below.
            string proposedConversionTarget = System.IO.Path.GetExtension(sourceDocumentFileName).ToLowerInvariant();

            if (!string.IsNullOrEmpty(proposedConversionTarget) && proposedConversionTarget.StartsWith("."))
            {
                // ".docx" becomes "docx", the form that is passed to CanSupportDocumentType and
                // written as documentFormat.
                proposedConversionTarget = proposedConversionTarget.Substring(1);
            }

            // The raster check comes only after these five, so a type that the raster service and
            // one of these both claim still gets svg.
            if (serviceLocator.PccDocumentConversionService.CanSupportDocumentType(proposedConversionTarget) ||
                serviceLocator.PccVectorConversionService.CanSupportDocumentType(proposedConversionTarget) ||
                serviceLocator.PccPdfConversionService.CanSupportDocumentType(proposedConversionTarget) ||
                serviceLocator.PccHtmlConversionService.CanSupportDocumentType(proposedConversionTarget) ||
                serviceLocator.PccEmailConversionService.CanSupportDocumentType(proposedConversionTarget))
            {
                attributes = "{\"documentFormat\":\"" + proposedConversionTarget + "\",\"documentContentType\":\"jpeg,png,svg\"}\r\n";
            }
            else if (serviceLocator.PccRasterConversionService.CanSupportDocumentType(proposedConversionTarget))
            {
                attributes = "{\"documentFormat\":\"" + proposedConversionTarget + "\",\"documentContentType\":\"jpeg,png\"}\r\n";
            }
            else
            {
                attributes = "{\"documentFormat\":\"" + proposedConversionTarget + "\",\"documentContentType\":\"jpeg,png,svg\"}\r\n";
            }
            return attributes;
        }
    }
}
