/*
 * Property-list element exposing its element name and string form.
 */
namespace AirfoilServer.ApplicationSupport.PList {
	public interface PLElement {
		string ElementName { get; }
		string ElementString { get; }
	}
}
