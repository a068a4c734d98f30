/*
 * Shared string constants for an XML manifest of asset bundles: the file names, root and element
 * names, and a version key. OPENING_XML and CLOSING_XML are built from ASSET_BUNDLES_ROOT_NODE at
 * compile time, so renaming the root node changes both tags as well.
 */
using System.IO;

public static class AssetBundleShared
{
	public const string ASSET_BUNDLES_FILE_NAME                   = "AssetBundles.xml";
	/// <summary>
	/// This is a format string with one placeholder for string.Format. For example, passing 3
	/// yields AssetBundles_3.xml.
	/// </summary>
	public const string VERSIONED_ASSET_BUNDLES_FILE_NAME_FORMAT  = "AssetBundles_{0}.xml";
	public const string ASSET_BUNDLES_ROOT_NODE                   = "AssetBundles";
	public const string ASSET_BUNDLE_NODE                         = "AssetBundle";
	public const string NAME_NODE                                 = "Name";
	public const string CHECKSUM_NODE                             = "Checksum";
	public const string COMPRESSED_CHECKSUM_NODE                  = "CompressedChecksum";
	public const string DECOMPRESSED_CHECKSUM_NODE                = "DecompressedChecksum";
	public const string META_CHECKSUM_NODE                        = "MetaChecksum";
	public const string PATH_NODE                                 = "Path";
	public const string ASSETS_NODE                               = "Assets";
	public const string ASSET_NODE                                = "Asset";
	public const string ASSET_BUNDLES_VERSION                     = "asset_bundle_version";
	/// <summary>
	/// Evaluates to &lt;AssetBundles&gt;, which pairs with CLOSING_XML's &lt;/AssetBundles&gt; to
	/// wrap the bundle elements.
	/// </summary>
	public const string OPENING_XML                               = "<" + ASSET_BUNDLES_ROOT_NODE + ">";
	public const string CLOSING_XML                               = "</" + ASSET_BUNDLES_ROOT_NODE + ">";
}
