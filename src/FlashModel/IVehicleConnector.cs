namespace VehicleConnector {
	/// <summary>
	/// The cable between the PC and the engine module.
	/// </summary>
	public interface IVehicleConnector {
		/// <summary>
		/// True where the cable's port is open.
		/// </summary>
		bool Open();

		string Protocol { get; }

		/// <summary>
		/// Sends a request's data and returns the answer's data, or null where none comes.
		/// </summary>
		byte[] SendMessage(byte[] data);
	}
}
