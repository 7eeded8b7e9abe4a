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
        Document = 1
    }
}
