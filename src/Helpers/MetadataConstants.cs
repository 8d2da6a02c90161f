namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// メタデータ関連の定数
    /// </summary>
    public static class MetadataConstants
    {
        /// <summary>
        /// The ExifTool tag names looked up for each list column, in order: the first tag of a
        /// group that has a value wins (ExifToolService.ExtractFieldFromJson).
        /// </summary>
        public static class ExifTagGroup
        {
            public static readonly string[] PhotoTakenDate = { "DateTimeOriginal", "CreationDate", "CreateDate", "MediaCreateDate", "TrackCreateDate" };
            public static readonly string[] Latitude = { "GPSLatitude" };
            public static readonly string[] Longitude = { "GPSLongitude" };
            public static readonly string[] Address = { "Address", "LocationName", "Location", "City" };
            public static readonly string[] Title = { "Title", "DisplayName", "ImageDescription", "XPTitle" };
            public static readonly string[] Direction = { "GPSImgDirection", "CameraDirection" };
        }
    }
}
