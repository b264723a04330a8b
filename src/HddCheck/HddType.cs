/*
 * Sorts volumes into SSDs, spinning disks and probable USB drives by asking Windows about each
 * ready fixed or removable volume. GetDrives opens the volume's device path and makes two
 * independent queries through DeviceIoControl: whether seeks incur a penalty, read from a storage
 * property query, and the nominal rotation rate, read from ATA IDENTIFY DEVICE data sent by
 * pass-through. A failed query is logged and kept as an error state on the drive, and the two
 * answers decide the determined type only when they agree. Every device request goes through Call,
 * which opens and closes its own handle for each request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Controller.HddCheck
{
	/// <summary>
	/// Tells solid state drives from spinning disks, volume by volume, by what Windows reports of
	/// the device: its seek penalty and its nominal media rotation rate.
	/// </summary>
	public class HddType
	{
		#region Windows device calls

		private const uint IoctlStorageQueryProperty = 0x002D1400;
		private const uint IoctlAtaPassThrough = 0x0004D02C;
		private const int StorageDeviceProperty = 0;
		private const int StorageDeviceSeekPenaltyProperty = 7;
		private const int BusTypeUsb = 7;
		private const uint GenericReadWrite = 0xC0000000;
		private const uint FileShareReadWrite = 3;
		private const uint OpenExisting = 3;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security,
			uint creation, uint flags, IntPtr template);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize,
			byte[] output, int outputSize, out int returned, IntPtr overlapped);

		#endregion

		/// <summary>
		/// One entry for each ready fixed or removable volume.
		/// </summary>
		public List<Hdd> GetDrives(bool logInitialValues)
		{
			var drives = new List<Hdd>();

			foreach (var driveInfo in DriveInfo.GetDrives())
			{
				try
				{
					// Volumes that are not ready are skipped before DriveFormat and VolumeLabel
					// are read, since those throw on such a drive; CD, network and RAM drives are
					// skipped as well.
					if (!driveInfo.IsReady
						|| (driveInfo.DriveType != DriveType.Fixed && driveInfo.DriveType != DriveType.Removable))
					{
						continue;
					}

					var hdd = new Hdd { DriveInfo = driveInfo, FileType = driveInfo.DriveFormat, VolumeName = driveInfo.VolumeLabel };
					// "C:\" becomes "\\.\C:", the volume's device path for CreateFile.
					var device = @"\\.\" + driveInfo.Name.TrimEnd('\\');

					try
					{
						hdd.Seek = IncursSeekPenalty(device) ? Hdd.HddState.CanSeek : Hdd.HddState.CantSeek;
					}
					catch (Exception e)
					{
						Control.Log?.Info($"Seek penalty of {driveInfo.Name}: {e.Message}");
						hdd.Seek = Hdd.HddState.ErrorSeek;
					}

					try
					{
						// 1 means the drive does not rotate, and any other rpm, such as 7200,
						// means it rotates; a reported 0 throws inside the call and so ends up as
						// ErrorRotation.
						hdd.Rotation = NominalMediaRotationRate(device) == 1 ? Hdd.HddState.NoRotation : Hdd.HddState.Rotation;
					}
					catch (Exception e)
					{
						Control.Log?.Info($"Rotation rate of {driveInfo.Name}: {e.Message}");
						hdd.Rotation = Hdd.HddState.ErrorRotation;
					}

					// Removable or USB is checked first, so it wins over the SSD answers; mixed or
					// failed answers leave DeterminedType unassigned.
					if (driveInfo.DriveType == DriveType.Removable || IsUsb(device))
					{
						hdd.DeterminedType = Hdd.HddDeterminedType.ProbablyUSB;
					}
					else if (hdd.Seek == Hdd.HddState.CantSeek && hdd.Rotation == Hdd.HddState.NoRotation)
					{
						hdd.DeterminedType = Hdd.HddDeterminedType.SSD;
					}
					else if (hdd.Seek == Hdd.HddState.CanSeek && hdd.Rotation == Hdd.HddState.Rotation)
					{
						hdd.DeterminedType = Hdd.HddDeterminedType.NonSSD;
					}

					if (logInitialValues)
					{
						Control.Log?.Info(hdd.ToString());
					}

					drives.Add(hdd);
				}
				catch (Exception e)
				{
					// Any other failure drops only this volume, and the loop goes on.
					Control.Log?.Error($"Drive {driveInfo.Name}", e);
				}
			}

			return drives;
		}

		private static bool IncursSeekPenalty(string device)
		{
			// DEVICE_SEEK_PENALTY_DESCRIPTOR: Version, Size, IncursSeekPenalty
			var descriptor = QueryProperty(device, StorageDeviceSeekPenaltyProperty, 12);
			// Byte 8 follows the two 4-byte fields Version and Size.
			return descriptor[8] != 0;
		}

		private static bool IsUsb(string device)
		{
			try
			{
				// STORAGE_DEVICE_DESCRIPTOR: BusType at offset 28
				return BitConverter.ToInt32(QueryProperty(device, StorageDeviceProperty, 1024), 28) == BusTypeUsb;
			}
			catch (Exception)
			{
				// A failed query counts as not USB.
				return false;
			}
		}

		/// <summary>
		/// Word 217 of the ATA IDENTIFY DEVICE data: 1 for a drive that does not rotate, else its rpm.
		/// </summary>
		private static int NominalMediaRotationRate(string device)
		{
			// ATA_PASS_THROUGH_EX followed by the 512 bytes of data
			var header = IntPtr.Size == 8 ? 48 : 40;
			// The header is 48 bytes in a 64-bit process and 40 bytes in a 32-bit one, because
			// pointer-sized fields change its layout. The 512 data bytes follow it at the offset
			// written as DataBufferOffset.
			var buffer = new byte[header + 512];
			BitConverter.GetBytes((ushort)header).CopyTo(buffer, 0);
			BitConverter.GetBytes((ushort)3).CopyTo(buffer, 2); // ATA_FLAGS_DRDY_REQUIRED | ATA_FLAGS_DATA_IN
			BitConverter.GetBytes(512).CopyTo(buffer, 8); // DataTransferLength
			BitConverter.GetBytes(3).CopyTo(buffer, 12); // TimeOutValue
			BitConverter.GetBytes(header).CopyTo(buffer, IntPtr.Size == 8 ? 24 : 20); // DataBufferOffset
			// The command register is the seventh of the eight CurrentTaskFile bytes that end the
			// header.
			buffer[header - 2] = 0xEC; // CurrentTaskFile: IDENTIFY DEVICE

			Call(device, GenericReadWrite, IoctlAtaPassThrough, buffer, buffer);
			// Word 217 is at byte header + 434, for example 482 in a 64-bit process.
			var rate = BitConverter.ToUInt16(buffer, header + 217 * 2);
			if (rate == 0)
			{
				throw new NotSupportedException("The drive reports no rotation rate.");
			}

			return rate;
		}

		private static byte[] QueryProperty(string device, int propertyId, int outputSize)
		{
			// STORAGE_PROPERTY_QUERY: PropertyId, QueryType (standard), AdditionalParameters
			var query = new byte[12];
			BitConverter.GetBytes(propertyId).CopyTo(query, 0);
			var output = new byte[outputSize];
			// Access 0 opens the device only for queries, without read or write rights.
			Call(device, 0, IoctlStorageQueryProperty, query, output);
			return output;
		}

		private static void Call(string device, uint access, uint code, byte[] input, byte[] output)
		{
			using (var handle = CreateFile(device, access, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
			{
				// The using block closes the handle even when the check throws; the Win32 error
				// reaches the callers, which turn it into error states.
				if (handle.IsInvalid
					|| !DeviceIoControl(handle, code, input, input.Length, output, output.Length, out _, IntPtr.Zero))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
			}
		}
	}
}
