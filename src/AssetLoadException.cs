using System;

namespace Galnefen.AssetManagement {
    /// <summary>
    /// Thrown when an asset can't be loaded, for example because nothing exists at its key or it has another type.
    /// </summary>
    public class AssetLoadException : Exception {
        public AssetLoadException(string message) : base(message) {}
    }
}
