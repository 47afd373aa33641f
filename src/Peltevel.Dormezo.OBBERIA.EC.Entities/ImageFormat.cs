namespace Peltevel.Dormezo.OBBERIA.EC.Entities
{
    /// <summary>
    /// Different image formats supported.
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// Unspecified image data + format
        /// </summary>        
        Raw = 0,

        /// <summary>
        /// JPEG format 
        /// </summary>
        Jpeg,

        /// <summary>
        /// JPEG 2000 format 
        /// </summary>
        Jpeg2K,

        /// <summary>
        /// Portable Network Graphics format 
        /// </summary>
        Png
    }
}
