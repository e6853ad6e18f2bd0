/*
 * Per-table manifest choice: copy data, copy structure only, or skip entirely.
 */
namespace SqlCopy.Models;

public enum ManifestAction { Data, Structure, Skip }
