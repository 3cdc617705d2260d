namespace FlashObjects {
	/// <summary>
	/// What ID ECU shows of the engine module; Validate File fills only SoftwareCode.
	/// </summary>
	public class ECUInfo {
		public bool ModulePresent { get; set; }
		public string Protocol { get; set; }
		public string Vin { get; set; }
		public string VariantIndex { get; set; }
		public string PartNumber { get; set; }
		public string SoftwareCode { get; set; }
		public string ProgramStatus { get; set; }
		public string BatteryVoltage { get; set; }
	}
}
