/*
 * Settings for one Android virtual device. They cover name, base platform and skin, and sizes for
 * SD card, data partition, RAM and heap. They also give CPU model and core count, front and back
 * camera types, and flags for hardware such as sensors, audio, keyboard, GPS, modem and GPU. Most
 * values are nullable, so any of them can be left unset, and the ABI and tag lists pick the system
 * image.
 */
using System.Collections.Generic;
using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	public sealed class AvdInfo
	{
		/// <summary>
		/// The type records no unit for these sizes; uint? keeps them non-negative and allows null.
		/// </summary>
		public uint? SdCardSize { get; set; }
		public uint? DataPartitionSize { get; set; }

		public uint? RamSize { get; set; }
		public string Name { get; set; }
		public string BasePlatform { get; set; }
		public string SkinName { get; set; }
		public bool? SkinDynamic { get; set; }
		public uint? LcdDensity { get; set; }
		public bool? Accelerometer { get; set; }
		public bool? AudioOutput { get; set; }
		public bool? AudioInput { get; set; }
		public AVDCameraType? CameraBack { get; set; }
		public AVDCameraType? CameraFront { get; set; }
		public bool? Battery { get; set; }
		public bool? TouchScreen { get; set; }
		public bool? Gps { get; set; }
		public uint? HeapSize { get; set; }
		public bool? GsmModem { get; set; }
		public bool? KeyboardLid { get; set; }
		public bool? Keyboard { get; set; }
		public bool? GPUEnabled { get; set; }
		public bool? OrientationSensor { get; set; }
		public bool? ProximitySensor { get; set; }
		public bool? TrackBall { get; set; }
		public string CPUModel { get; set; }
		public uint? CPUCores { get; set; }
		public bool? DPad { get; set; }
		public bool? MainKeys { get; set; }

		public IList<AndroidSystemImageAbi> ABIs { get; set; }
		public IList<string> Tags { get; set; }
	}
}
