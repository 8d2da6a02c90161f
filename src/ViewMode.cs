namespace MapPhotoExplorer
{
    /// <summary>ファイルリスト表示モード</summary>
    public enum ViewMode
    {
        /// <summary>
        /// Details is first, so it is the default value, zero.
        /// </summary>
        Details,        // 詳細リスト表示
        ExtraLargeIcon, // 特大アイコン表示
        LargeIcon,      // 大アイコン表示
        MediumIcon,     // 中アイコン表示
        SmallIcon,      // 小アイコン表示
    }
}
