namespace FlashObjects {
	/// <summary>
	/// None, the first value, starts no write.
	/// </summary>
	public enum FlashWriteType {
		None,
		Complete,
		Map,
		ForceComplete,
		ForceMap
	}
}
