/*
 * Result of IdentifyECU: answered, port wouldn't open, or module silent.
 */
namespace FlashObjects {
	public enum CommStatus {
		OK,
		NoCable,
		NoModule
	}
}
