namespace Galnefen.AssetManagement {
    /// <summary>
    /// Names of the groups that GroupedAssetManager loads assets into.
    /// </summary>
    public enum AssetGroup {
        Global,
        Menu,
        Level,
        Cutscene
    }
}
