/*
 * Builds the list of physical disks by combining several Windows sources: Win32_DiskDrive for the
 * disks, the root\WMI failure-predict classes for raw SMART tables, Win32_LogicalDisk plus two WMI
 * association classes to place volumes on disks, System.IO.DriveInfo for further volumes, the
 * Smarty ATA reader for model, interface, SSD flag and counters, and a HddType check for SSD
 * detection. CollectDrives runs these in sequence, and each later step only refines the Drive
 * objects created by GetDisks and GetSmartAttributes. Most sources are wrapped so that a failure
 * is logged and the partial list is still returned. The catch blocks around cancellable steps
 * rethrow OperationCanceledException, so a cancelled token stops the whole collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AbSmarty;
using Controller.Helpers;
using Controller.HddCheck;
using Controller.Model.Enums;
using LogicalDisk = Controller.SmartData.LogicalDisk;

namespace Controller.SmartData
{
    internal static partial class Smart
    {
        /// <summary>
        /// Order matters here. SMART tables are attached while drives still hold only WMI data.
        /// Logical disks are attached by PNPDeviceID before the Smarty pass renames drives. The
        /// HddType check runs last because it reads both the attached logical disks and the IsSSD
        /// flag that the Smarty pass may already have set.
        /// </summary>
        public static List<Drive> CollectDrives(CancellationToken cancellationToken)
        {
            // GetSmartAttributes also runs GetDisks, so this list already holds one Drive per
            // Win32_DiskDrive row, with SMART attributes wherever a failure-predict instance
            // matched its PNPDeviceID.
            List<Drive> list = GetSmartAttributes(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // MatchLogicalDisks stamps each WMI-mapped volume with its parent drive's PNPDeviceID,
            // and here the first drive with an exactly equal PNPDeviceID takes it. Volumes added
            // from System.IO carry no PNPDeviceID, and string.Equals(null) is false, so they are
            // attached to no drive.
            foreach (LogicalDisk d in MatchLogicalDisks(list, cancellationToken))
            {
                list.FirstOrDefault(o => o.PNPDeviceID.Equals(d.PNPDeviceID))?.LogicalDisks.Add(d);
            }
            
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A single Smarty call reads all ATA disks. A failure anywhere in this block is
                // logged, and the drives keep whatever WMI gave them.
                List<ATA_SMART_INFO> itemsSmartAta = new Smarty().GetDiscInformations();
                foreach (Drive d in list)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (ATA_SMART_INFO item in itemsSmartAta)
                    {
                        // A drive pairs with an ATA entry when its WMI caption equals either the
                        // entry's WMI-style model or its plain model, ignoring case.
                        if (d.Name.ToLower().Equals(item.ModelWmi.ToLower())
                            || d.Name.ToLower().Equals(item.Model.ToLower()))
                        {
                            try
                            {
                                // The drive is renamed to the ATA model, so later log lines in
                                // ByHardDiskCheck show that name rather than the WMI caption.
                                d.Name = item.Model;
                                d.InterfaceType = item.Interface;

                                /*http://www.t13.org/Documents/UploadedDocuments/docs2014/d3106r0.pdf , 7.9.3 Rotation Rate (field) */
                                if (!d.IsSSD && item.IsSsd == 1)
                                {
                                    Control.Log?.Info("Drive " + d.Name +
                                                       " judged as SSD by the smart data returned AbSmarty!");
                                    // IsSSD is only raised here, never cleared, so a drive already
                                    // marked SSD stays SSD whatever the ATA entry says.
                                    d.IsSSD = true;
                                }

                                d.Life = item.Life;
                                
                                // The WMI pass leaves SmartAttributes null for drives whose
                                // PNPDeviceID matched no failure-predict instance. An empty list
                                // lets the overrides below add their values.
                                if (d.SmartAttributes == null)
                                {
                                    d.SmartAttributes = new List<SmartAttribute>();
                                }
                                
                                // For each of the five counters, a value of zero is read as not
                                // reported, and any WMI attribute is kept. A positive value first
                                // removes the attribute with the same id, so the list never holds
                                // two entries for it. For example, a drive with a WMI temperature
                                // attribute and an item.Temperature of 38 ends with a single
                                // temperature attribute created from 38.
                                if (item.Temperature > 0)
                                {
                                    RemoveSmartAttribute((byte) SmartAttributeType.Temperature, d.SmartAttributes);
                                    d.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.Temperature, item.Temperature,
                                        (byte) SmartAttributeType.Temperature, GetHex(SmartAttributeType.Temperature)));
                                }

                                if (item.DetectedPowerOnHours > 0)
                                {
                                    RemoveSmartAttribute((byte) SmartAttributeType.PowerOnHoursPOH, d.SmartAttributes);
                                    d.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.PowerOnHoursPOH, item.DetectedPowerOnHours,
                                        (byte) SmartAttributeType.PowerOnHoursPOH, GetHex(SmartAttributeType.PowerOnHoursPOH)));
                                }

                                if (item.HostReads > 0)
                                {
                                    RemoveSmartAttribute((byte) SmartAttributeType.TotalLBAsRead, d.SmartAttributes);
                                    d.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.TotalLBAsRead, item.HostReads,
                                        (byte) SmartAttributeType.TotalLBAsRead, GetHex(SmartAttributeType.TotalLBAsRead)));
                                }

                                if (item.HostWrites > 0)
                                {
                                    RemoveSmartAttribute((byte) SmartAttributeType.TotalLBAsWritten, d.SmartAttributes);
                                    d.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.TotalLBAsWritten, item.HostWrites,
                                        (byte) SmartAttributeType.TotalLBAsWritten, GetHex(SmartAttributeType.TotalLBAsWritten)));
                                }

                                if (item.PowerOnCount > 0)
                                {
                                    RemoveSmartAttribute((byte) SmartAttributeType.PowerCycleCount, d.SmartAttributes);
                                    // PowerOnCount is cast to int for the constructor, while the
                                    // other counters are passed as they are.
                                    d.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.PowerCycleCount, (int) item.PowerOnCount,
                                        (byte) SmartAttributeType.PowerCycleCount, GetHex(SmartAttributeType.PowerCycleCount)));
                                }
                            }
                            catch (Exception oex)
                            {
                                // An error while applying a matched entry is logged and the break
                                // still runs, so that drive gets no other ATA entry and the outer
                                // loop moves on.
                                Control.Log?.Error("D32BD743-FC58-4692-8CD1-EE5CB3BCEC3D", oex);
                            }

                            // Stopping at the first match means each drive takes values from at
                            // most one ATA record.
                            break;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Control.Log?.Error("63A08650-F399-4C72-A636-D441F18D52AE", ex);
            }
            
            try
            {
                // HddType runs its own check over the volumes, and ByHardDiskCheck matches its
                // results to drives by drive letter.
                HddType hddType = new HddType();
                List<Hdd> drives = hddType.GetDrives(Control.LogInitialValues);
                
                foreach (Drive d in list)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each drive is checked against the full result list, and drives already
                    // flagged as SSD return at once.
                    ByHardDiskCheck(d, drives);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Control.Log?.Error("9D861F9E-B663-476D-BB37-A4F144412894", e);
            }

            // The list is returned whether or not the Smarty and HddType steps succeeded. Their
            // failures only leave fields at their earlier values.
            return list;
        }

        /// <summary>
        /// Marks a drive as SSD when any HddType result for one of its volumes reports SSD or
        /// Unsure, so an Unsure result counts as SSD. Only drives not yet marked SSD are examined,
        /// and IsSSD is never set back to false.
        /// </summary>
        private static void ByHardDiskCheck(Drive d, List<Hdd> drives)
        {
            // There is nothing to check when the drive is already SSD or HddType returned no
            // volumes, and the log line records the IsSSD value in either case.
            if (d.IsSSD || drives == null || drives.Count == 0)
            {
                Control.Log?.Info($"No Check, IsSSD: {d.IsSSD}");
                return;
            }

            foreach (Hdd hdd in drives)
            {
                try
                {
                    // The first character of the DriveInfo root is taken as the letter, e.g. "D"
                    // from "D:\". Each of the drive's logical disks is compared on its own first
                    // character, case-sensitively.
                    string driveLetter = hdd.DriveInfo.Name.Substring(0, 1);
                    if (d.LogicalDisks.FirstOrDefault(x => x.Name.Substring(0, 1).Equals(driveLetter)) != null)
                    {
                        if (hdd.DeterminedType == Hdd.HddDeterminedType.SSD
                            || hdd.DeterminedType == Hdd.HddDeterminedType.Unsure)
                        {
                            // The first SSD or Unsure hit decides, and the break skips the
                            // remaining HddType results.
                            d.IsSSD = true;
                            Control.Log?.Info($"Hard Disk {d.Name} is SSD ({hdd.DeterminedType}) by custom (Control) test!");
                            break;
                        }
                    }
                    else
                    {
                        // This is logged for every HddType volume that doesn't belong to this
                        // drive, so several volumes give one line per foreign volume per drive.
                        Control.Log?.Info($"Hard Disk {d.Name} {hdd.DriveInfo?.Name} not found ({hdd.DeterminedType})!");
                    }
                }
                catch (Exception e)
                {
                    // A bad entry, such as one with a null DriveInfo or an empty name, is logged
                    // and the loop continues with the next volume.
                    Control.Log?.Error($"Hard Disk {d.Name}", e);
                }
            }
        }

        /// <summary>
        /// Liste der Partitionen holen (Wert 'DeviceID' der Drive Eigenschaft ('DriveLetter')
        /// entspricht dem Wert 'Name' eines Elements der LogicalDisk-Eigenschaft ('Partitions')
        /// </summary>
        public static List<LogicalDisk> MatchLogicalDisks(List<Drive> drives, CancellationToken cancellationToken)
        {
            // The result is filled in two phases. First, Win32_LogicalDisk volumes are walked
            // through the volume→partition and partition→disk maps and kept only when the disk is
            // one of the given drives, taking that drive's PNPDeviceID. Second, System.IO volumes
            // whose two-character name isn't already listed are added when they are fixed or
            // removable. Example: "C:" maps to "Disk #0, Partition #1", that maps to
            // "PHYSICALDRIVE0", and the drive with that DeviceID lends its PNPDeviceID.
            List<LogicalDisk> ret = new List<LogicalDisk>();

            try
            {
                List<LogicalDisk> tmpLogicalDisks = GetLogicalDisksByLogicalDisk();
                // With no drives or no WMI volumes, phase one is skipped and the result comes from
                // System.IO alone.
                if (ListHelper.HasElements(drives) && ListHelper.HasElements(tmpLogicalDisks))
                {
                    Dictionary<string, string> map_Partitions_to_disks = GetMapPartitionsToDisks();
                    Dictionary<string, string> map_Logical_volumes_to_partitions = GetMapLogicalVolumesToPartitionsByLogicalDisk();

                    // Both maps must be non-empty. An empty map, as a builder returns when its
                    // query fails before any row, also skips phase one.
                    if (map_Logical_volumes_to_partitions != null && map_Logical_volumes_to_partitions.Any() 
                                                                  && (map_Partitions_to_disks != null 
                                                                      && map_Partitions_to_disks.Any()) )
                    {
                        // Volumes that have no entry in the partition map are left out of phase
                        // one.
                        foreach (LogicalDisk logicalDisk in tmpLogicalDisks.Where(t =>
                                     map_Logical_volumes_to_partitions.ContainsKey(t.DeviceID)))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            string tmpPartitionKey = map_Logical_volumes_to_partitions[logicalDisk.DeviceID];
                            if (map_Partitions_to_disks.ContainsKey(tmpPartitionKey))
                            {
                                // Drive.DeviceID and the map value are both cut down to the
                                // "physicaldriveN" part by the same regex, which is what lets this
                                // ordinal equality match. Only the first drive with that id is
                                // used.
                                Drive parentDrive = drives.Find(p => p.DeviceID == map_Partitions_to_disks[tmpPartitionKey]);
                                if (parentDrive != null)
                                {
                                    // Writing PNPDeviceID onto the volume is what CollectDrives
                                    // later uses to attach the volume to its drive.
                                    logicalDisk.PNPDeviceID = parentDrive.PNPDeviceID;
                                    ret.Add(logicalDisk);
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Control.Log?.Error("3f50037d-d488-4143-9566-204698c41aeb", ex);
            }
            
            try
            {
                // Network shares are excluded up front, and every other drive type is checked
                // below.
                DriveInfo[] drivesInfo = DriveInfo.GetDrives()
                    .Where(di => !di.DriveType.Equals(DriveType.Network))
                    .ToArray();
                if (drivesInfo.Length > 0)
                {
                    StringBuilder sbLog = new StringBuilder("LogicalDisks by System.IO:");
                    sbLog.AppendLine();
                    
                    foreach (DriveInfo di in drivesInfo)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            // Reading TotalSize and the other properties of a drive that isn't
                            // ready, such as an empty card reader, would throw, so that drive is
                            // skipped with a note.
                            if (!di.IsReady)
                            {
                                Control.Log?.Info("The drive " + di.Name + " is not ready and will be skipped.");
                                continue;
                            }

                            // Names are compared on their first two characters, so "E:\" becomes
                            // "E:", the same form as Win32_LogicalDisk names. The comparison is
                            // case-sensitive.
                            LogicalDisk d = ret.Find(o => o.Name == di.Name.Substring(0, 2));
                            if (d == null)
                            {
                                // Only fixed and removable volumes are added here. They keep a
                                // null PNPDeviceID and a MediaType of 0.
                                if (di.DriveType == DriveType.Fixed || di.DriveType == DriveType.Removable)
                                {
                                    d = new LogicalDisk()
                                    {
                                        Name = di.Name.Substring(0, 2),
                                        DeviceID = di.Name.Substring(0, 2),
                                        Label = di.VolumeLabel,
                                        Size = di.TotalSize,
                                        FreeSpace = di.AvailableFreeSpace,
                                        FileSystem = di.DriveFormat
                                    };

                                    if (di.DriveType == DriveType.Fixed)
                                    {
                                        // DriveType is stored as the System.IO enum's number. It
                                        // uses the same codes as the Win32_LogicalDisk table below
                                        // (2 removable, 3 local), so entries from both phases
                                        // share one scale.
                                        d.DriveType = (int) DriveType.Fixed;
                                    }
                                    else if (di.DriveType == DriveType.Removable)
                                    {
                                        d.DriveType = (int) DriveType.Removable;
                                    }

                                    ret.Add(d);

                                    sbLog.AppendLine(d.ToString());
                                    // The continue skips the "ignored" message. That message is
                                    // reached both by volumes already found in phase one and by
                                    // other types such as CD-ROM or RAM disks.
                                    continue;
                                }
                            }

                            Control.Log?.Info($"Logical disk {di.Name} has drivetype {di.DriveType}, is ignored.");
                        }
                        catch (Exception x)
                        {
                            // An error on one volume, for example when it disappears between
                            // listing and reading, is logged and the remaining volumes are still
                            // processed.
                            Control.Log?.Error("6ac6adf6-f495-470f-a90c-0166b954e445", x);
                        }
                    }

                    // The log text is built in every case but written only when initial values are
                    // to be logged.
                    if (Control.LogInitialValues)
                    {
                        sbLog.AppendLine("");
                        
                        Control.Log?.Info(sbLog.ToString());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Control.Log?.Error("b0ea4fef-ebbf-4e60-9167-259ae7500972", ex);
            }
            
            // Phase-one entries come first in the list, followed by the System.IO additions in
            // DriveInfo order.
            return ret;
        }

        /// <summary>
        /// Removes at most one attribute, the first whose Id equals the given id, and does nothing
        /// when none matches. Searching first and removing afterwards keeps the list unchanged
        /// while it is being enumerated.
        /// </summary>
        private static void RemoveSmartAttribute(byte id, List<SmartAttribute> smartAttributes)
        {
            SmartAttribute smartAttribute = null;
            
            foreach (SmartAttribute sa in smartAttributes)
            {
                if (sa.Id == id)
                {
                    smartAttribute = sa;
                    break;
                }
            }

            if (smartAttribute != null)
            {
                smartAttributes.Remove(smartAttribute);
            }
        }

        private static string GetHex(SmartAttributeType type)
        {
            // BitConverter gives two uppercase hex digits for one byte, e.g. "C2" or "09". After
            // lowering, one leading zero is dropped, so 0x09 becomes "9", 0xC2 stays "c2" and 0x00
            // gives "0". This matches the unpadded form Convert.ToString(id, 16) gives HexId in
            // GetSmartAttributeByVendorSpecific.
            string hex = BitConverter.ToString(new byte[] {(byte) type}).ToLower();
            if (!hex.StartsWith("0"))
            {
                return hex;
            }
            
            return hex.Substring(1);
        }

        /// <summary>
        /// Builds one Drive per Win32_DiskDrive row. Each property is read in its own try block, so
        /// a bad value leaves only that field empty or zero. These per-field errors, and a failure
        /// of the whole query, are logged only when initial values are logged.
        /// </summary>
        private static List<Drive> GetDisks(CancellationToken cancellationToken)
        {
            List<Drive> ret = new List<Drive>();

            try
            {
                using ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT Caption, InterfaceType, Size, DeviceID, PNPDeviceID, Partitions, Capabilities FROM Win32_DiskDrive");
                foreach (ManagementObject item in query.Get())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Drive it = new Drive();

                    try
                    {
                        if (item["Caption"] != null)
                        {
                            it.Name = item["Caption"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Control.LogInitialValues)
                        {
                            Control.Log?.Error("2e8a113b-f2b5-4af9-bf27-038c54567417", ex);
                        }
                        
                        it.Name = string.Empty;
                    }

                    try
                    {
                        if (item["InterfaceType"] != null)
                        {
                            string interfaceType = item["InterfaceType"].ToString();
                            
                            // The bare "1394" value is shown as "IEEE 1394", and other interface
                            // names are kept as WMI returns them.
                            if (interfaceType.Equals("1394", StringComparison.OrdinalIgnoreCase))
                            {
                                interfaceType = "IEEE 1394";
                            }

                            it.InterfaceType = interfaceType;
                        }
                    }
                    catch(Exception ex)
                    {
                        if (Control.LogInitialValues)
                        {
                            Control.Log?.Error("178147ea-228b-4ab9-a58e-65fb42e3c603", ex);
                        }
                        
                        it.InterfaceType = string.Empty;
                    }

                    try
                    {
                        // Size is taken only when WMI boxes it as ulong, and a missing or
                        // differently typed value gives 0.
                        if (item["Size"] is ulong uSize)
                        {
                            it.Size = uSize;
                        }
                        else
                        {
                            it.Size = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Control.LogInitialValues)
                        {
                            Control.Log?.Error("93a1f39e-9231-4ce0-babe-2b03b0fd8484", ex);
                        }
                        
                        it.Size = 0;
                    }

                    try
                    {
                        if (item["PNPDeviceID"] != null)
                        {
                            it.PNPDeviceID = item["PNPDeviceID"].ToString();
                        }
                    }
                    catch(Exception ex)
                    {
                        if (Control.LogInitialValues)
                        {
                            Control.Log?.Error("d7efa4b6-d30f-49fa-984c-27a6e60e5785", ex);
                        }
                        
                        it.PNPDeviceID = string.Empty;
                    }

                    try
                    {
                        if (item["DeviceID"] != null)
                        {
                            string raw = item["DeviceID"].ToString();
                            // Keeps just the "physicaldriveN" part (one to three digits) of the
                            // device path, so "\\.\PHYSICALDRIVE0" becomes "PHYSICALDRIVE0" in the
                            // casing WMI used. GetMapPartitionsToDisks applies the same pattern,
                            // which lets MatchLogicalDisks compare the two. Without a match, the
                            // raw DeviceID is kept.
                            Regex rx = new Regex(@"(?i)((physicaldrive\d{1,3}))");
                            MatchCollection matches = rx.Matches(raw);
                            if (matches.Count > 0 && matches[0].Groups.Count > 0)
                            {
                                if (matches[0].Groups["1"] != null)
                                {
                                    it.DeviceID = matches[0].Groups["1"].ToString();
                                }
                                else
                                {
                                    it.DeviceID = item["DeviceID"].ToString();
                                }
                            }
                            else
                            {
                                it.DeviceID = item["DeviceID"].ToString();
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        if (Control.LogInitialValues)
                        {
                            Control.Log?.Error("7d0743f3-bf92-4694-acdf-871ce6c597fb", ex);
                        }
                        
                        it.DeviceID = string.Empty;
                    }

                    try
                    {
                        if (item["Partitions"] != null)
                        {
                            // Convert.ToInt32 accepts the boxed numeric WMI value, and a value it
                            // can't convert is logged and gives 0.
                            it.PartitionCount = Convert.ToInt32(item["Partitions"]);
                        }
                    }
                    catch(Exception ex)
                    {
                        if (Control.LogInitialValues)
                        {
                            Control.Log?.Error("3cb359bd-0f3a-437c-95ae-b17902af0f6f", ex);
                        }
                        
                        it.PartitionCount = 0;
                    }
                    
                    try
                    {
                        // Capabilities is read as a ushort array, and codes not defined in the
                        // Capability enum are dropped. A null property leaves Capabilities
                        // unchanged, and a failing cast sets it to null.
                        object raw = item["Capabilities"];
                        
                        List<Capability> capabilities = new List<Capability>();
                        if (raw != null)
                        {
                            foreach (int i in (ushort[])raw)
                            {
                                if (Enum.IsDefined(typeof(Capability), i))
                                {
                                    capabilities.Add((Capability) i);
                                }
                            }

                            it.Capabilities = capabilities;
                        }
                    }
                    catch(Exception ex)
                    {
                        if (Control.LogInitialValues)
                        {
                            Control.Log?.Error("a6b8e035-47a2-4710-9526-cd2f69cbe9fa", ex);
                        }
                        
                        it.Capabilities = null;
                    }
                    
                    ret.Add(it);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the scan. After any other error, the rows read so far are
                // still returned.
                throw;
            }
            catch (Exception ex)
            {
                if (Control.LogInitialValues)
                {
                    Control.Log?.Error("c92b7e07-784a-4ee9-9cf5-cde1fcd2d303", ex);
                }
            }
            
            // The count and each drive are logged, even when the list is empty.
            if (Control.LogInitialValues)
            {
                StringBuilder sbLog = new StringBuilder("Disks:");
                sbLog.AppendLine();
                sbLog.AppendLine($"Count: {ret.Count}");
                foreach (Drive item in ret)
                {
                    sbLog.AppendLine(item.ToString());
                }

                sbLog.AppendLine("--");

                Control.Log?.Info(sbLog.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Hard disk drive (HDD) details:
        /// https://en.wikipedia.org/wiki/S.M.A.R.T.#ATA_S.M.A.R.T._attributes
        /// http://www.mnlab.cz/home/index.php?option=com_content&view=article&id=59:smart-attributes&catid=42&Itemid=75
        /// https://www.backblaze.com/blog/what-smart-stats-indicate-hard-drive-failures/
        /// https://ata.wiki.kernel.org/index.php/ATA_S.M.A.R.T._Attributes_Reference
        /// http://www.t13.org/Documents/UploadedDocuments/docs2013/d3079r3-ATA8-ACS.pdf
        /// </summary>
        private static List<Drive> GetSmartAttributes(CancellationToken cancellationToken)
        {
            // GetDisks supplies the drives, and SMART data is queried only when at least one disk
            // was found.
            List<Drive> ret = GetDisks(cancellationToken);

            try
            {
                if (ret.Count > 0)
                {
                    using ManagementObjectSearcher smartAttributesSearcher = new ManagementObjectSearcher("root\\WMI", "Select * from MSStorageDriver_FailurePredictData");
                    using ManagementObjectSearcher smartThresholdSearcher = new ManagementObjectSearcher("root\\WMI", "Select * from MSStorageDriver_FailurePredictThresholds");
                    using ManagementObjectCollection smartAttributesCollection = smartAttributesSearcher.Get();
                    using ManagementObjectCollection smartThresholdCollection = smartThresholdSearcher.Get();
                    using ManagementObjectCollection.ManagementObjectEnumerator smartAttributesEnumerator = smartAttributesCollection.GetEnumerator();
                    using ManagementObjectCollection.ManagementObjectEnumerator smartThresholdEnumerator = smartThresholdCollection.GetEnumerator();

                    // Data and threshold instances are read in lockstep, so the nth data row is
                    // paired with the nth threshold row. This relies on both queries returning the
                    // same disks in the same order, and iteration stops when either runs out.
                    while (smartAttributesEnumerator.MoveNext() && smartThresholdEnumerator.MoveNext())
                    {
                        try
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            ManagementObject smartAttributesObject = (ManagementObject) smartAttributesEnumerator.Current;
                            ManagementObject smartThresholdObject = (ManagementObject) smartThresholdEnumerator.Current;
                            // Both VendorSpecific properties are raw byte tables, which
                            // GetSmartAttributesByVendorSpecific parses.
                            byte[] vendorSpecific = (byte[]) smartAttributesObject.GetPropertyValue("VendorSpecific");
                            byte[] vendorSpecificThreshold = (byte[]) smartThresholdObject.GetPropertyValue("VendorSpecific");
                            List<SmartAttribute> atts =
                                GetSmartAttributesByVendorSpecific(vendorSpecific, vendorSpecificThreshold);
                            // InstanceName is matched to drives by a case-insensitive substring
                            // test, and every drive whose PNPDeviceID occurs in it gets the parsed
                            // list. If several drives match, they share the same list instance.
                            string instanceName = (string) smartAttributesObject["InstanceName"];
                            foreach (Drive dv in ret)
                            {
                                string devName = dv.PNPDeviceID;
                                instanceName = instanceName.ToLower();
                                devName = devName.ToLower();
                                if (instanceName.Contains(devName))
                                {
                                    dv.SmartAttributes = atts;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // A failing pair, such as one with a missing VendorSpecific property,
                            // is logged and the next pair is read.
                            Control.Log?.Error("4da1ee69-2742-456f-9b24-00ae92eb2c43", ex);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Control.Log?.Error("90368abf-3e45-4a32-87af-2b5dfed0538f", e);
            }
            
            return ret;
        }

        /// <summary>
        /// Maps each logical volume's DeviceID to its partition's DeviceID from
        /// Win32_LogicalDiskToPartition, e.g. "C:" to "Disk #0, Partition #1". Errors at either
        /// level are logged, and the entries gathered so far are returned.
        /// </summary>
        private static Dictionary<string, string> GetMapLogicalVolumesToPartitionsByLogicalDisk()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            try
            {
                using ManagementObjectSearcher queryMap = new ManagementObjectSearcher("Select * From Win32_LogicalDiskToPartition");

                foreach (ManagementObject mo in queryMap.Get())
                {
                    try
                    {
                        string dependent = mo["Dependent"].ToString();
                        string antecedent = mo["Antecedent"].ToString();
                        // The pattern takes the text of the first double-quoted value in the WMI
                        // object path, which is the key of the referenced instance.
                        Regex rx = new Regex(@"""([^""]*)""");

                        MatchCollection mc = rx.Matches(dependent);
                        string volume = null;
                        string partition = null;
                        // Dependent is the volume side and Antecedent the partition side;
                        // GetMapPartitionsToDisks reads them the other way round.
                        if (mc.Count > 0 && mc[0].Groups.Count > 0)
                        {
                            volume = mc[0].Groups["1"].ToString();
                        }

                        mc = rx.Matches(antecedent);
                        if (mc.Count > 0 && mc[0].Groups.Count > 0)
                        {
                            partition = mc[0].Groups["1"].ToString();
                        }

                        if (!string.IsNullOrEmpty(partition) && !string.IsNullOrEmpty(volume))
                        {
                            // A second row for the same volume makes Add throw; the catch logs it,
                            // and the first mapping stays.
                            ret.Add(volume, partition);
                        }
                    }
                    catch (Exception ex)
                    {
                        Control.Log?.Error("5f016d5a-a59b-4f69-8ba8-f6c8b3de64db", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Control.Log?.Error("4c8586ec-3b5b-4a07-a1ae-d492edf7d3d3", ex);
            }

            return ret;
        }

        /// <summary>
        /// Maps each partition DeviceID to the "physicaldriveN" name of its disk from
        /// Win32_DiskDriveToDiskPartition. This is the second hop MatchLogicalDisks uses after the
        /// volume→partition map.
        /// </summary>
        private static Dictionary<string, string> GetMapPartitionsToDisks()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            try
            {
                using ManagementObjectSearcher queryMap = new ManagementObjectSearcher("Select * From Win32_DiskDriveToDiskPartition");

                foreach (ManagementObject mo in queryMap.Get())
                {
                    try
                    {
                        string dependent = mo["Dependent"].ToString();
                        string antecedent = mo["Antecedent"].ToString();
                        Regex rx = new Regex(@"""([^""]*)""");

                        // Here the disk is the Antecedent and the partition the Dependent.
                        MatchCollection mc = rx.Matches(antecedent);
                        string disk = null;
                        string partition = null;
                        if (mc.Count > 0 && mc[0].Groups.Count > 0)
                        {
                            disk = mc[0].Groups["1"].ToString();
                        }

                        mc = rx.Matches(dependent);
                        if (mc.Count > 0 && mc[0].Groups.Count > 0)
                        {
                            partition = mc[0].Groups["1"].ToString();
                        }

                        if (!string.IsNullOrEmpty(disk) && !string.IsNullOrEmpty(partition))
                        {
                            // The quoted disk key is the escaped device path. The same regex as in
                            // GetDisks reduces it to "PHYSICALDRIVE0" so it equals Drive.DeviceID,
                            // and if it doesn't match, the quoted text is kept as is.
                            Regex rx2 = new Regex(@"(?i)((physicaldrive\d{1,3}))");
                            mc = rx2.Matches(disk);
                            if (mc.Count > 0 && mc[0].Groups.Count > 0)
                            {
                                disk = mc[0].Groups["1"].ToString();
                            }
                        }
                        
                        if (!string.IsNullOrEmpty(disk) && !string.IsNullOrEmpty(partition))
                        {
                            // The map is keyed by partition, so a duplicate partition row makes
                            // Add throw and the catch logs it. The first disk stays.
                            ret.Add(partition, disk);
                        }
                    }
                    catch (Exception ex)
                    {
                        Control.Log?.Error("afa4e606-9bf0-4d2b-aa6d-7123f2b9bb8e", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Control.Log?.Error("98f74fcd-d3b6-4a4f-8a0b-e85884619fbe", ex);
            }

            return ret;
        }

        /// <summary>
        /// Reads every Win32_LogicalDisk row into a LogicalDisk. Rows without a DeviceID are
        /// skipped, since that id is the key used in the volume map, and each other property falls
        /// back to empty or zero on its own error.
        /// </summary>
        private static List<LogicalDisk> GetLogicalDisksByLogicalDisk()
        {
            List<LogicalDisk> ret = new List<LogicalDisk>();

            try
            {
                using (ManagementObjectSearcher query = new ManagementObjectSearcher("Select * From Win32_LogicalDisk"))
                {
                    foreach (ManagementObject item in query.Get().OfType<ManagementObject>())
                    {
                        LogicalDisk it = new LogicalDisk();

                        try
                        {
                            if (item["DeviceID"] != null)
                            {
                                it.DeviceID = item["DeviceID"].ToString();
                            }
                            else
                            {
                                continue; // falls kein DeviceID vorhanden ist
                            }
                        }
                        catch(Exception ex)
                        {
                            Control.Log?.Error(ex);
                            continue; // falls beim Konvertieren von DeviceID => Fehler
                        }


                        try
                        {
                            if (item["Name"] != null)
                            {
                                it.Name = item["Name"].ToString();
                            }
                        }
                        catch(Exception ex)
                        {
                            Control.Log?.Error(ex);
                            it.Name = string.Empty;
                        }

                        try
                        {
                            if (item["VolumeName"] != null)
                            {
                                it.Label = item["VolumeName"].ToString();
                            }
                        }
                        catch(Exception ex)
                        {
                            Control.Log?.Error(ex);
                            it.Label = string.Empty;
                        }

                        try
                        {
                            if (item["FileSystem"] != null)
                            {
                                it.FileSystem = item["FileSystem"].ToString();
                            }
                        }
                        catch(Exception ex)
                        {
                            Control.Log?.Error(ex);
                            it.FileSystem = string.Empty;
                        }

                        try
                        {
                            // Size and FreeSpace are taken only when boxed as ulong; otherwise
                            // they stay 0.
                            if (item["Size"] is ulong uSize)
                            {
                                it.Size = uSize;
                            }

                            if (item["FreeSpace"] is ulong uFreeSpace)
                            {
                                it.FreeSpace = uFreeSpace;
                            }
                        }
                        catch(Exception ex)
                        {
                            Control.Log?.Error(ex);
                            it.Size = 0;
                            it.FreeSpace = 0;
                        }

                        try
                        {
                            // MediaType is 0 when WMI doesn't provide it.
                            it.MediaType = item["MediaType"] != null ? Convert.ToInt32(item["MediaType"]) : 0;
                        }
                        catch(Exception ex)
                        {
                            Control.Log?.Error(ex);
                            it.MediaType = 0;
                        }

                        try
                        {
                            /**
                              * https://docs.microsoft.com/de-de/windows/win32/cimwin32prov/win32-logicaldisk?redirectedfrom=MSDN
                              *
                              *  | Wert                      |       Bedeutung
                              *  |---------------------------|------------------------------------|
                              *  | 0 (0x00)                  | Unknown                            |
                              *  | 1 (0x01)                  | No Root Directory                  |
                              *  | 2 (0x02)                  | Removable Disk                     |
                              *  | 3 (0x03)                  | Local Disk                         |
                              *  | 4 (0x04)                  | Network Drive                      |
                              *  | 5 (0x05)                  | Compact Disc                       |
                              *  | 6 (0x06)                  | RAM Disk                           |
                              **/
                            it.DriveType = item["DriveType"] != null ? Convert.ToInt32(item["DriveType"]) : 0;

                            // A local disk (3) is reclassified as removable (2) when
                            // IsRemovableDrive finds a removable, external or USB disk behind it.
                            // Any exception from that check lands in the catch below and sets
                            // DriveType to 0.
                            if (it.DriveType == (int) DriveType.Fixed && IsRemovableDrive(it))
                            {
                                Control.Log?.Info($"{it.Name} is set from local disk to removable drive.");
                                it.DriveType = (int) DriveType.Removable;
                            }
                        }
                        catch(Exception ex)
                        {
                            Control.Log?.Error(ex);
                            it.DriveType = 0;
                        }

                        ret.Add(it);
                    }
                }
            }
            catch (Exception ex)
            {
                Control.Log?.Error("6ad9db17-adc4-4ee0-979d-c73ecb4e2672", ex);
            }

            if (Control.LogInitialValues)
            {
                StringBuilder sbLog = new StringBuilder("LogicalDisks by LogicalDisk:");
                sbLog.AppendLine();
                sbLog.AppendLine($"Count: {ret.Count}");
                foreach (LogicalDisk item in ret)
                {
                    sbLog.AppendLine(item.ToString());
                }

                sbLog.AppendLine("--");

                Control.Log?.Info(sbLog.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Finds the physical disk behind a volume by walking every partition and asking WMI which
        /// volumes are associated with it. On a DeviceID match, it asks for the disk drives
        /// associated with the same partition. The disk counts as removable when a
        /// Win32_PhysicalMedia row with its serial number exists and its MediaType contains
        /// "removable" or "external", or its InterfaceType contains "usb". This takes one WQL query
        /// per partition plus more on a match, and with no catch, errors propagate to the caller.
        /// </summary>
        private static bool IsRemovableDrive(LogicalDisk logicalDisk)
        {
            bool ret = false;
            // The trailing backslash is removed so that "E:\" compares equal to the "E:" DeviceID
            // WMI gives volumes.
            string name = logicalDisk.Name.TrimEnd('\\');

            using (ManagementObjectSearcher queryPartition =
                new ManagementObjectSearcher("SELECT * FROM Win32_DiskPartition"))
            {
                foreach (ManagementObject oPart in queryPartition.Get().OfType<ManagementObject>())
                {
                    // Partition DeviceIDs such as "Disk #1, Partition #0" are embedded in a WQL
                    // object path, so they go through EscapeWql first.
                    using (ManagementObjectSearcher queryLogicalDisk = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{EscapeWql(oPart["DeviceID"])}'}} " +
                        $"WHERE AssocClass = Win32_LogicalDiskToPartition"))
                    {
                        foreach (ManagementObject oLogicalDisk in queryLogicalDisk.Get().OfType<ManagementObject>())
                        {
                            if (oLogicalDisk == null
                                || !name.ToLowerInvariant().Equals(oLogicalDisk["DeviceID"].ToString().ToLowerInvariant()))
                            {
                                continue;
                            }

                            using (ManagementObjectSearcher queryDisk = new ManagementObjectSearcher(
                                $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{EscapeWql(oPart["DeviceID"])}'}} " +
                                $"WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                            {
                                foreach (ManagementObject oDisk in queryDisk.Get().OfType<ManagementObject>())
                                {
                                    if (oDisk == null)
                                    {
                                        continue;
                                    }

                                    using (ManagementObjectSearcher queryPhysicalMedia = new ManagementObjectSearcher(
                                        $"SELECT * FROM Win32_PhysicalMedia WHERE SerialNumber = '{EscapeWql(oDisk["SerialNumber"])}'"))
                                    {
                                        // Only the existence of a matching media row is checked.
                                        // Its properties aren't read, and the decision uses
                                        // MediaType and InterfaceType from the disk drive itself.
                                        ManagementObjectCollection.ManagementObjectEnumerator mediaEnumerator = queryPhysicalMedia.Get().GetEnumerator();
                                        if (mediaEnumerator.MoveNext())
                                        {
                                            if (oDisk["MediaType"].ToString().ToLowerInvariant().Contains("removable")
                                                || oDisk["MediaType"].ToString().ToLowerInvariant().Contains("external") 
                                                || oDisk["InterfaceType"].ToString().ToLowerInvariant().Contains("usb"))
                                            {
                                                ret = true;
                                                // The break leaves only the disk loop and the outer
                                                // loops keep running, but ret is never reset to
                                                // false, so the result stays true.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Escapes a value for a quoted WQL literal, and null becomes an empty string. Backslashes
        /// are doubled first and single quotes then get a backslash prefix, so the backslash added
        /// for a quote isn't doubled again. Example: a'b\c becomes a\'b\\c.
        /// </summary>
        private static string EscapeWql(object value)
        {
            return (value?.ToString() ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Walks the VendorSpecific tables in 12-byte records, skipping the first two bytes. The
        /// reader advances i itself, so every call moves 12 bytes on, even for zero ids or errors,
        /// and the loop ends once i passes either table's length. Example: two 362-byte tables give
        /// records at offsets 2, 14 and so on up to 350.
        /// </summary>
        private static List<SmartAttribute> GetSmartAttributesByVendorSpecific(byte[] values, byte[] thresh)
        {
            List<SmartAttribute> list = new List<SmartAttribute>();
            int i = 2;
            while (i < values.Length && i < thresh.Length)
            {
                // A null result (an empty slot, a short tail or an error) is dropped.
                SmartAttribute item = GetSmartAttributeByVendorSpecific(values, thresh, ref i, 12);
                if (item != null)
                {
                    list.Add(item);
                }
            }

            return list;
        }
        
        /// <summary>
        /// Reads one record at offset i: id at i, status at i+1, current value at i+3, worst at
        /// i+4, and raw bytes at i+5 and i+6. In the threshold table, the same id sits at i and the
        /// threshold at i+1. The finally block adds recordLength to i on every path, including the
        /// early returns.
        /// </summary>
        private static SmartAttribute GetSmartAttributeByVendorSpecific(byte[] values, byte[] thresh, ref int i, int recordLength)
        {
            try
            {
                SmartAttribute item = new SmartAttribute();

                // Records that would run past the end of either table are skipped.
                if (i + 5 >= values.Length)
                {
                    return null;
                }

                if (i + 5 >= thresh.Length)
                {
                    return null;
                }

                byte id = values[i];
                // An id of 0 marks an unused slot and yields no attribute.
                if (id == 0)
                {
                    return null;
                }

                item.Id = id;
                // The id is written as lowercase hex without padding, e.g. 194 gives "c2" and 5
                // gives "5", the same form GetHex produces.
                item.HexId = Convert.ToString(id, 16);
                item.Status = values[i + 1];
                // Value and Worst come from single bytes, so both range from 0 to 255.
                item.Value = values[i + 3];
                item.Worst = values[i + 4];
                item.RawValue1 = values[i + 5];
                item.RawValue2 = values[i + 6];
                // Ids not defined in SmartAttributeType stay Undefined but are still returned with
                // their numbers.
                item.Type = SmartAttributeType.Undefined;
                if (Enum.IsDefined(typeof(SmartAttributeType), id))
                {
                    item.Type = (SmartAttributeType) id;
                }

                // The threshold is used only if the threshold table holds the same id at the same
                // offset; otherwise Threshold keeps its default and a message goes to the console.
                if (id == thresh[i])
                {
                    item.Threshold = thresh[i + 1];
                }
                else
                {
                    Console.WriteLine("Illformed SMART values table");
                }

                return item;
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the method returns null after the finally block has
                // advanced i.
                Control.Log?.Error(ex);
            }
            finally
            {
                i += recordLength;
            }

            return null;
        }
    }
}
