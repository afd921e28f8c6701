/*
 * Enumerates the distinct outcomes that initialising the compatibility layer can report.
 */
namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public enum UWLCompatLayerInitResult {
	OK,
	SteamNotInstalled,
	UnbeatableNotInstalled,
	StreamingAssetsNotFound,
	NoteDataManagerNotFound,
	OperatingSystemNotCompatible
}
