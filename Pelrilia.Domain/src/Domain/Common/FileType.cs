/*
 * Defines file categories with explicit numeric values, each pairing with the list of extensions
 * it accepts.
 */
using System.ComponentModel;


namespace Pelrilia.Domain.Common
{
    public enum FileType
    {
        /// <summary>
        /// Description holds the comma-separated extensions accepted for this type.
        /// </summary>
        [Description(".jpg,.png,.jpeg")]
        Image = 0,
        [Description(".pdf,.webhelp,.zip")]
        Document = 1,
        [Description(".mp4,.mov,.avi,.webm")]
        Video = 2,
        [Description(".pdf,.doc,.docx,.xls,.xlsx,.txt,.jpg,.png,.jpeg,.mp4,.mov")]
        File = 3,
        [Description(".pdf,.webhelp,.zip,.doc,.docx,.xls,.xlsx,.ppt,.pptx,.txt,.html,.htm,.md")]
        PublishingDocument = 4,
        /// <summary>
        /// Extension lists overlap: .pdf appears under Document, File, PublishingDocument and PDF,
        /// so an extension alone does not determine a single type.
        /// </summary>
        [Description(".pdf")]
        PDF = 5
    }
}
