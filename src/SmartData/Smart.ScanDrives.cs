/*
 * Builds the list of physical disks from a WMI query filtered by serial number, attaches their
 * volumes, then fills in SMART attributes and solid-state flags. ScanDrives runs LoadDrives first,
 * which reads drive rows and joins logical disks through two WMI association maps plus a
 * System.IO.DriveInfo pass. It then runs ApplySmartBySerials, which in a fixed order parses WMI
 * vendor-specific SMART bytes, overlays values from AbSmarty SMU records, and finally asks HddType
 * to classify drives not yet marked SSD. Drives are matched across sources by PNP device ID,
 * serial, physical drive index and drive letters, and each matcher checks these keys in its own
 * order. Nearly every WMI read is wrapped so that a failing property, row or query is logged and
 * skipped rather than ending the scan.
 */
using AbLog.Commons.Interfaces;
using Controller.Helpers;
using Controller.Model;
using Controller.Model.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Controller.HddCheck;

namespace Controller.SmartData
{
    /// <summary>
    /// The class keeps no fields. All state travels through arguments and the Drive objects
    /// themselves, so every call queries WMI again.
    /// </summary>
    static partial class Smart
    {
        /// <summary>
        ///     Метод получения списка дисков <c>Drive</c> с привязанными к ним логическими дисками.
        /// </summary>
        /// <param name="arrayDiskSerialNumbers">
        ///     Список оригинальных серийных номеров, которые вернулись в методе SerialNumbers
        /// </param>
        /// <returns>
        ///     Возвращает список дисков описанных в классе <c>Drive</c>
        /// </returns>
        public static List<Drive> LoadDrives(IEnumerable<string> arrayDiskSerialNumbers)
        {
            // Reads one Drive per WMI row that matches the given serials. When initial-value
            // logging is on, the serial sequence is enumerated again inside that call, so it must
            // be re-enumerable.
            var drives = ReadDriveAttributes(arrayDiskSerialNumbers);
            // This has to run after the read, because volumes are attached by comparing against
            // each drive's DeviceID and PNPDeviceID, which exist only once the rows are read.
            TransferLogicalDisksFromWmiDrivesToStorageDrives(drives);

            foreach (var drive in drives)
            {
                // Guarantees a non-null SmartAttributes list so later steps and callers can
                // remove, add or enumerate without null checks. A drive that already has a list
                // keeps it.
                if (drive.SmartAttributes == null)
                {
                    drive.SmartAttributes = new List<SmartAttribute>();
                }
            }

            // The count is logged even when the WMI read failed and the list is empty.
            SSDControl.Log?.Info(string.Format(
                Resources.ResourceControllerEn.Log_Smart_ReadSmartData_Successfully_received__0___devices_data_about_S_M_A_R_T__attributes_,
                drives.Count));

            return drives;
        }

        /// <summary>
        ///     Мержит массивы <c>Drive</c> с <c>WMI</c> и <c>SmartMontools</c> по PNPDeviceID диска.
        ///     Если совпадение найдено, в результат попадает диск <c>WMI</c> с перенесенными значениями.
        /// </summary>
        /// <param name="wmi">
        ///     Массив данных <c>WMI</c>
        /// </param>
        /// <param name="smuDisks">
        ///     Массив даннхы <c>SmartMontools</c>
        /// </param>
        /// <returns></returns>
        public static List<Drive> MergeDrives(List<Drive> wmi, List<Drive> smuDisks)
        {
            // An empty SMU list gives an empty result even when WMI has drives, so the SMU side
            // decides which drives appear.
            if (smuDisks == null || smuDisks.Count == 0)
            {
                return new List<Drive>();
            }

            if (wmi == null || wmi.Count == 0)
            {
                // With no WMI data, the caller's own SMU list instance is returned unchanged,
                // without the SmartAttributes normalisation applied to unmatched drives below.
                return smuDisks;
            }
            
            var merged = new List<Drive>(smuDisks.Count);

            foreach (var src in smuDisks)
            {
                // Matching uses PNPDeviceID and ignores case. WMI drives with an empty ID never
                // match, and when several share an ID the first one in the WMI list wins.
                var match = wmi.FirstOrDefault(d =>
                    !string.IsNullOrEmpty(d.PNPDeviceID) &&
                    d.PNPDeviceID.Equals(src.PNPDeviceID, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                {
                    // The WMI object is kept and receives the SMU identity fields. Its own
                    // PNPDeviceID, SmartAttributes and any field that TransferValuesToWmi does not
                    // copy stay as they were.
                    TransferValuesToWmi(src, match);
                    merged.Add(match);
                }
                else
                {
                    // SMU drives with no WMI partner are kept as they are, except that
                    // SmartAttributes is made non-null, as LoadDrives does.
                    if (src.SmartAttributes == null)
                    {
                        src.SmartAttributes = new List<SmartAttribute>();
                    }

                    merged.Add(src);
                }
            }

            return merged;
        }

        /// <summary>
        ///     Добавить SMART атрибуты к дискам, серийные номера которых есть в переданном списке.
        /// </summary>
        /// <param name="drives">
        ///     Список дисков
        /// </param>
        /// <param name="serialNumbers">
        ///     Список серийных номеров
        /// </param>
        public static void ApplySmartBySerials(List<Drive> drives, IReadOnlyCollection<string> serialNumbers)
        {
            // Any null or empty input makes the call a no-op, and the drives' SmartAttributes stay
            // untouched.
            if (drives == null || drives.Count == 0 || serialNumbers == null || serialNumbers.Count == 0)
            {
                return;
            }

            // The set ignores case, so a drive serial "ab12" is selected by a requested "AB12".
            // Drives with a blank serial are never selected.
            var serials = new HashSet<string>(serialNumbers, StringComparer.OrdinalIgnoreCase);
            var selectedDrives = drives
                .Where(d => !string.IsNullOrWhiteSpace(d.SerialNumber) && serials.Contains(d.SerialNumber))
                .ToList();

            if (selectedDrives.Count == 0)
            {
                return;
            }

            SSDControl.Log?.Info(string.Format(StringResolver.ResolveString(114144892), selectedDrives.Count) +
                                 string.Join(StringResolver.ResolveString(114144830),
                                     selectedDrives.Select(d =>
                                         d.Name + StringResolver.ResolveString(114144978) + d.SerialNumber +
                                         StringResolver.ResolveString(114144937))));

            // The order matters. WMI bytes first replace SmartAttributes wholesale. The SMU pass
            // then swaps in ids 194, 9, 242, 241 and 12 and may set IsSSD. The HddType check runs
            // last because it skips any drive already marked SSD.
            GetPhysicalMedia(selectedDrives);
            CopySmartAttributesFromSmu(selectedDrives);
            DetectSsdByHddCheck(selectedDrives);

            SSDControl.Log?.Info(StringResolver.ResolveString(114144821));
        }

        /// <summary>
        /// Отбор дисков из SmartMonTools (ATA_SMART_INFO) для включения в результат.
        /// Логика: сначала ищем по PNP/серийнику, если этого не хватает,
        /// матчим через буквы дисков (LogicalDisks).
        /// </summary>
        private static System.Collections.Generic.List<AbSmarty.ATA_SMART_INFO> GetRelevantDisksFromSmu(
            List<Drive> mergedDrives)
        {
            // AbSmarty is asked for every disk it sees. The three sets below come only from the
            // drives passed in, and SelectMany assumes each drive's LogicalDisks list is non-null.
            var disksInfo = new AbSmarty.Smarty().GetDiscInformations();

            // 1) Серийники из WMI (уже попавшие в merged)
            var targetSerials = new HashSet<string>(
                mergedDrives.Select(d => d.SerialNumber)
                            .Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);

            // 2) PDIndex из WMI (реальный номер PhysicalDriveN)
            var targetPdIndexes = new HashSet<int>(
                mergedDrives
                    .Where(d => d.PhysicalDriveIndex >= 0)
                    .Select(d => d.PhysicalDriveIndex));

            // 3) Буквы файловых систем (C:, D:, …) из WMI-логических дисков
            var targetDriveMaps = new HashSet<string>(
                mergedDrives
                    .SelectMany(d => d.LogicalDisks)
                    .Select(ld => ld.Name)
                    .Where(s => !string.IsNullOrWhiteSpace(s)),
                StringComparer.OrdinalIgnoreCase);

            // Фильтруем массив SMU
            var relevant = disksInfo.Where(smu =>
                IsRelevantSmuDisk(smu, targetSerials, targetPdIndexes, targetDriveMaps));

            // The Where is lazy, so IsRelevantSmuDisk runs once per SMU record only when ToList
            // materialises the result here.
            return relevant.ToList();
        }

        /// <summary>
        /// Проверяет, относится ли конкретная запись из SmartMonTools к одному из дисков WMI.
        /// </summary>
        private static bool IsRelevantSmuDisk(
            AbSmarty.ATA_SMART_INFO smuDisk,
            HashSet<string> wmiSerialNumbers,
            HashSet<int> wmiPhysicalDriveIndexes,
            HashSet<string> wmiDriveLetters)
        {
            // 0) Доступен ли диск в SMU
            if (smuDisk.IsAvailable != 1)
            {
                // Any IsAvailable value other than 1 rejects the record, even if its index or
                // serial would have matched.
                return false;
            }

            // 1) Точное совпадение по PDIndex (самый основной способ)
            if (wmiPhysicalDriveIndexes.Count > 0 &&
                wmiPhysicalDriveIndexes.Contains(smuDisk.PhysicalDriveId))
            {
                // The checks go from the index to the serials to the letters, and the first hit
                // returns true. Drives with a negative index were left out of the set, so an
                // unknown index never matches here.
                return true;
            }

            // 2) Если PDIndex не совпал – пробуем серийник как запасной вариант
            if (!string.IsNullOrWhiteSpace(smuDisk.SerialNumber) &&
                wmiSerialNumbers.Contains(smuDisk.SerialNumber.Trim()))
            {
                // SMU serials are trimmed before the case-insensitive lookup, and WMI serials were
                // trimmed when read. Padded serials therefore still match.
                return true;
            }

            // SerialNumberReverse gets the same trimmed, case-insensitive lookup, which gives a
            // second chance when the primary SMU serial form differs from the WMI one.
            if (!string.IsNullOrWhiteSpace(smuDisk.SerialNumberReverse) &&
                wmiSerialNumbers.Contains(smuDisk.SerialNumberReverse.Trim()))
            {
                return true;
            }

            // 3) Доп. fallback: вдруг в DriveMap буквы совпадают
            if (!string.IsNullOrWhiteSpace(smuDisk.DriveMap) &&
                wmiDriveLetters.Count > 0)
            {
                // This is a substring search. A DriveMap that contains "D:" anywhere matches a WMI
                // volume named "D:", so one shared letter is enough to keep the record.
                foreach (var letter in wmiDriveLetters)
                {
                    if (smuDisk.DriveMap.IndexOf(letter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Проверяет, соответствует ли запись из SmartMonTools конкретному диску.
        /// </summary>
        private static bool IsSmuDiskMatchToDrive(AbSmarty.ATA_SMART_INFO smuDisk, Drive drive)
        {
            // The per-drive check tries letters first, then the trimmed serial ignoring case, then
            // the physical index. It ignores SerialNumberReverse and IsAvailable, so a record
            // admitted only through the reverse serial needs one of these three to match a
            // specific drive.
            if (drive.LogicalDisks.Any(ld =>
                    !string.IsNullOrWhiteSpace(ld.Name) &&
                    smuDisk.DriveMap != null &&
                    smuDisk.DriveMap.IndexOf(ld.Name, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(drive.SerialNumber) &&
                !string.IsNullOrWhiteSpace(smuDisk.SerialNumber) &&
                string.Equals(drive.SerialNumber.Trim(), smuDisk.SerialNumber.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A negative index means the index is unknown, so it never equals an SMU
            // PhysicalDriveId.
            if (drive.PhysicalDriveIndex >= 0 && smuDisk.PhysicalDriveId == drive.PhysicalDriveIndex)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the whole pipeline. It loads drives and volumes, then applies SMART data to every
        /// loaded drive with a non-blank serial, so the serials passed in only narrow the WMI
        /// query.
        /// </summary>
        public static List<Drive> ScanDrives(IEnumerable<string> arrayDiskSerialNumbers)
        {
            var drives = LoadDrives(arrayDiskSerialNumbers);
            var serialNumbers = drives
                .Select(d => d.SerialNumber)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            ApplySmartBySerials(drives, serialNumbers);

            return drives;
        }

        /// <summary>
        /// Each volume from GetLogicalDisks goes to the first drive whose PNPDeviceID equals the
        /// volume's under a case-sensitive comparison. Volumes that match no drive are dropped.
        /// </summary>
        private static void TransferLogicalDisksFromWmiDrivesToStorageDrives(List<Drive> drives)
        {
            foreach (var logicalDisk in GetLogicalDisks(drives))
            {
                drives.FirstOrDefault(x => x.PNPDeviceID.Equals(logicalDisk.PNPDeviceID))?.LogicalDisks
                    .Add(logicalDisk);
            }
        }

        /// <summary>
        /// Copies identity, firmware, size, interface, partition count, capabilities and physical
        /// index from the SMU drive. The target keeps its own PNPDeviceID, SmartAttributes and any
        /// field not listed here.
        /// </summary>
        private static void TransferValuesToWmi(Drive source, Drive target)
        {
            target.Name = source.Name;
            target.SerialNumber = source.SerialNumber;
            target.FirmwareVersion = source.FirmwareVersion;
            target.DeviceID = source.DeviceID;
            target.Size = source.Size;
            target.InterfaceType = source.InterfaceType;
            target.PartitionsNumber = source.PartitionsNumber;
            target.Capabilities = source.Capabilities;
            target.PhysicalDriveIndex = source.PhysicalDriveIndex;
            // The target's LogicalDisks list object is kept and refilled, so anything already
            // holding that list sees the source's volumes. Source and target then share the same
            // LogicalDisk objects.
            target.LogicalDisks.Clear();
            foreach (var ld in source.LogicalDisks)
            {
                target.LogicalDisks.Add(ld);
            }
        }

        /// <summary>
        /// For each drive, takes the first SMU record that matches and overwrites the name and
        /// interface. It copies Life, may raise IsSSD, and replaces five SMART attributes with SMU
        /// readings.
        /// </summary>
        private static void CopySmartAttributesFromSmu(
            List<Drive> drives)
        {
            try
            {
                // A DllNotFoundException raised while AbSmarty is loaded surfaces here and goes to
                // the dedicated handler below, which logs it with a fixed ErrorOnce key.
                var filteredSmuDisks = GetRelevantDisksFromSmu(drives);

                SSDControl.Log?.Info(string.Format(Resources.ResourceControllerEn
                        .Log_Smart_CopySmartAttributesFromSmu_Pre_filtered_list_for_SMART_data_from_SmartMontools__0___devices_,
                    filteredSmuDisks.Count, drives.Count));

                // Drives form the outer loop and SMU records the inner one. One record can feed
                // several drives, but each drive takes at most one record because of the break
                // statements below.
                foreach (var disk in drives)
                {
                    foreach (var smuDisk in filteredSmuDisks)
                    {
                        if (!IsSmuDiskMatchToDrive(smuDisk, disk))
                        {
                            continue;
                        }

                        try
                        {
                            // These overwrite the WMI name and interface unconditionally, so the
                            // log line below already shows the SMU model.
                            disk.Name = smuDisk.Model;
                            disk.InterfaceType = smuDisk.Interface;

                            // IsSSD is only ever raised here, never cleared. A drive already
                            // marked SSD keeps the flag whatever SMU reports.
                            if (!disk.IsSSD && smuDisk.IsSsd == 1)
                            {
                                if (SSDControl.LogInitialValues)
                                {
                                    SSDControl.Log?.Info(StringResolver.ResolveString(114145164) + disk.Name +
                                                         StringResolver.ResolveString(114145122));
                                }

                                disk.IsSSD = true;
                            }

                            // Life is copied whatever its value, unlike the attributes below,
                            // which need a positive reading.
                            disk.Life = smuDisk.Life;

                            if (disk.SmartAttributes == null)
                            {
                                disk.SmartAttributes = new List<SmartAttribute>();
                            }

                            // Each pair removes an existing attribute with the same id, for
                            // example one parsed from WMI bytes, then appends the SMU value. If
                            // SMU reports zero, the WMI attribute stays. Example: WMI gave id 194
                            // and SMU Temperature is 41, so the old 194 entry is replaced by one
                            // holding 41.
                            if (smuDisk.Temperature > 0)
                            {
                                RemoveSmartAttributeById((byte) SmartAttributeType.Temperature, disk.SmartAttributes);
                                disk.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.Temperature,
                                    smuDisk.Temperature,
                                    (byte) SmartAttributeType.Temperature, HexIdByteArray(SmartAttributeType.Temperature)));
                            }

                            if (smuDisk.DetectedPowerOnHours > 0)
                            {
                                RemoveSmartAttributeById((byte) SmartAttributeType.PowerOnHoursPOH, disk.SmartAttributes);
                                disk.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.PowerOnHoursPOH,
                                    smuDisk.DetectedPowerOnHours,
                                    (byte) SmartAttributeType.PowerOnHoursPOH, HexIdByteArray(SmartAttributeType.PowerOnHoursPOH)));
                            }

                            if (smuDisk.HostReads > 0)
                            {
                                RemoveSmartAttributeById((byte) SmartAttributeType.TotalLBAsRead, disk.SmartAttributes);
                                disk.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.TotalLBAsRead,
                                    smuDisk.HostReads,
                                    (byte) SmartAttributeType.TotalLBAsRead, HexIdByteArray(SmartAttributeType.TotalLBAsRead)));
                            }

                            if (smuDisk.HostWrites > 0)
                            {
                                RemoveSmartAttributeById((byte) SmartAttributeType.TotalLBAsWritten, disk.SmartAttributes);
                                disk.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.TotalLBAsWritten,
                                    smuDisk.HostWrites,
                                    (byte) SmartAttributeType.TotalLBAsWritten, HexIdByteArray(SmartAttributeType.TotalLBAsWritten)));
                            }

                            if (smuDisk.PowerOnCount > 0u)
                            {
                                RemoveSmartAttributeById((byte) SmartAttributeType.PowerCycleCount, disk.SmartAttributes);
                                disk.SmartAttributes.Add(new SmartAttribute(SmartAttributeType.PowerCycleCount,
                                    (int) smuDisk.PowerOnCount,
                                    (byte) SmartAttributeType.PowerCycleCount, HexIdByteArray(SmartAttributeType.PowerCycleCount)));
                            }

                            // Stops at the first matching record for this drive, so later records
                            // that would also match are ignored.
                            break;
                        }
                        catch (Exception e)
                        {
                            SSDControl.Log?.Error(Resources.ResourceControllerEn
                                .Log_Smart_CopySmartAttributesFromSmu_________________________Something_went_wrong_while_trying_to_get_data_from_SmartMontools___________________,
                                e);
                            // A failure while copying keeps whatever was already set on the drive
                            // and moves on to the next drive instead of trying another record.
                            break;
                        }
                    }
                }
            }
            catch (DllNotFoundException e)
            {
                SSDControl.Log?.ErrorOnce("SmartDataC_Smart.CopyValue_DllNotFoundException", Resources.ResourceControllerEn
                    .Log_Smart_CopySmartAttributesFromSmu_AbSmarty_dll_library_not_found__According_to_the_specified_path__what_is_specified_in__configuration_user_config_,e);
            }
            catch (Exception e)
            {
                // Any other failure, including one while building the filtered SMU list, ends the
                // whole pass. Drives handled before it keep their changes.
                SSDControl.Log?.Error(StringResolver.ResolveString(114144371), e);
            }
        }

        /// <summary>
        /// Gathers the known physical indexes of the selected drives, passes them to
        /// HddType.GetDrives, and classifies each drive against the returned list. A failure in the
        /// query is logged and leaves every drive unchanged.
        /// </summary>
        private static void DetectSsdByHddCheck(List<Drive> drives)
        {
            try
            {
                var physicalIndexes = new HashSet<int>(
                    drives
                        .Where(d => d.PhysicalDriveIndex >= 0)
                        .Select(d => d.PhysicalDriveIndex));

                var hddType = new HddType();
                var hdds = hddType.GetDrives(SSDControl.LogInitialValues, physicalIndexes);

                foreach (var drive in drives)
                {
                    ApplyHddType(drive, hdds, SSDControl.LogInitialValues);
                }
            }
            catch (Exception e)
            {
                SSDControl.Log?.Error(StringResolver.ResolveString(114144293), e);
            }
        }

        private static void ApplyHddType(Drive drive, List<Hdd> hdds, bool logInitialValues)
        {
            // Skips drives already marked SSD, for example by the SMU pass, and does nothing when
            // HddType returned no entries. When initial-value logging is on, the reason is logged.
            if (drive.IsSSD || hdds == null || hdds.Count == 0)
            {
                if (logInitialValues)
                {
                    SSDControl.Log?.Info(string.Format(StringResolver.ResolveString(114144287), drive.IsSSD));
                }

                return;
            }

            foreach (var hdd in hdds)
            {
                try
                {
                    // Only the first character of the HddType drive name and of each volume name
                    // is compared, case-sensitively. "C:\" and "C:" both give "C" and match, while
                    // "c:" would not.
                    var driveLetter = hdd.DriveInfo.Name.Substring(0, 1);

                    if (drive.LogicalDisks.FirstOrDefault(ld => ld.Name.Substring(0, 1).Equals(driveLetter)) != null)
                    {
                        // Both the enum's zero value and Unsure mark the drive as SSD, and the
                        // first such hit returns. A matching letter with any other type changes
                        // nothing, and the loop keeps checking.
                        if (hdd.DeterminedType == 0 || hdd.DeterminedType == Hdd.HddDeterminedType.Unsure)
                        {
                            drive.IsSSD = true;

                            if (logInitialValues)
                            {
                                SSDControl.Log?.Info(string.Format(StringResolver.ResolveString(114144713),
                                    drive.Name, hdd.DeterminedType));
                            }

                            return;
                        }
                    }
                    else if (logInitialValues)
                    {
                        SSDControl.Log?.Info(string.Format(StringResolver.ResolveString(114144678),
                            drive.Name, hdd.DriveInfo?.Name, hdd.DeterminedType));
                    }
                }
                catch (Exception e)
                {
                    // A failing entry, such as a null DriveInfo or an empty name that makes
                    // Substring throw, is logged, and the next entry is still checked.
                    SSDControl.Log?.Error(StringResolver.ResolveString(114144634) + drive.Name, e);
                }
            }
        }

        /// <summary>
        /// Builds the volume list in two phases. First, WMI volumes are joined to drives through
        /// two association maps and stamped with the owning drive's PNPDeviceID. Second, fixed or
        /// removable volumes from System.IO.DriveInfo are added when WMI did not already supply
        /// them.
        /// </summary>
        public static List<LogicalDisk> GetLogicalDisks(List<Drive> drives)
        {
            var logicalDisks = new List<LogicalDisk>();

            try
            {
                // Nothing is joined when the drives or the WMI volumes are empty. Any exception in
                // this phase is swallowed, and the second phase still runs.
                var allDrivesFromWmi = ReadLogicalDisks();
                if (CollectionUtil.HasItems(drives) && CollectionUtil.HasItems(allDrivesFromWmi))
                {
                    var drivesInfoFromStorageDrive = GetDriveInfoBySerial();
                    var driveInfoFromSystem = GetDriveByDeviceIdFromSystem();

                    if (drivesInfoFromStorageDrive != null && drivesInfoFromStorageDrive.Any())
                    {
                        if (driveInfoFromSystem != null && driveInfoFromSystem.Any())
                        {
                            // The join is a chain. The volume's DeviceID is a key in the first
                            // map, whose value is a key in the second map, whose value is a
                            // digit-or-BAD number compared with Drive.DeviceID (extracted by the
                            // same regex in ReadDriveAttributes). A missing link skips the volume.
                            foreach (var w in allDrivesFromWmi
                                .Where(ld => driveInfoFromSystem.ContainsKey(ld.DeviceID)))
                            {
                                var partitionId = driveInfoFromSystem[w.DeviceID];

                                if (!drivesInfoFromStorageDrive.ContainsKey(partitionId))
                                {
                                    continue;
                                }

                                var deviceId = drivesInfoFromStorageDrive[partitionId];
                                var drive = drives.Find(d => d.DeviceID == deviceId);

                                if (drive != null)
                                {
                                    // Stamping the drive's PNPDeviceID is what lets
                                    // TransferLogicalDisksFromWmiDrivesToStorageDrives attach this
                                    // volume to its drive afterwards.
                                    w.PNPDeviceID = drive.PNPDeviceID;
                                    logicalDisks.Add(w);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                // The second phase runs whether or not WMI succeeded. Names such as "E:\" are cut
                // to "E:" both for the comparison and for the Name and DeviceID of new entries.
                var arrayDisks = System.IO.DriveInfo.GetDrives();

                if (arrayDisks.Length != 0)
                {
                    var stringLogicalDrives = new StringBuilder();
                    stringLogicalDrives.AppendLine();
                    stringLogicalDrives.AppendLine(
                        Resources.ResourceControllerEn
                            .Log_Smart_Debug_SmartCore__GetLogicalDisks_Additional_information_about_disks_from_the_list_of_logical_drives);

                    foreach (var drive in arrayDisks)
                    {
                        try
                        {
                            // A volume already found through WMI is skipped. Otherwise only ready
                            // fixed or removable volumes are added in this phase, and no
                            // PNPDeviceID is set on them here.
                            var logicalDisk = logicalDisks.Find(x => x.Name == drive.Name.Substring(0, 2));

                            if (logicalDisk == null && drive.IsReady)
                            {
                                if (drive.DriveType == System.IO.DriveType.Fixed || drive.DriveType == System.IO.DriveType.Removable)
                                {
                                    logicalDisk = new LogicalDisk
                                    {
                                        Name = drive.Name.Substring(0, 2),
                                        DeviceID = drive.Name.Substring(0, 2),
                                        Label = drive.VolumeLabel,
                                        Size = drive.TotalSize,
                                        FreeSpace = drive.AvailableFreeSpace,
                                        FileSystem = drive.DriveFormat
                                    };

                                    if (drive.DriveType == System.IO.DriveType.Fixed)
                                    {
                                        logicalDisk.DriveType = (int) System.IO.DriveType.Fixed;
                                    }
                                    else
                                    {
                                        if (drive.DriveType == System.IO.DriveType.Removable)
                                        {
                                            logicalDisk.DriveType = (int) System.IO.DriveType.Removable;
                                        }
                                    }

                                    logicalDisks.Add(logicalDisk);

                                    stringLogicalDrives.AppendLine(logicalDisk.ToString());
                                }
                            }

                            // Drives that are not ready are only noted in the log text and never
                            // added.
                            if (!drive.IsReady)
                            {
                                stringLogicalDrives.AppendLine(
                                    StringResolver.ResolveString(114144512) + drive.Name +
                                    StringResolver.ResolveString(114144534));
                            }
                        }
                        catch (Exception e)
                        {
                            // One failing volume, for example a property read that throws, is
                            // logged and the remaining volumes are still scanned.
                            SSDControl.Log?.Error(Resources.ResourceControllerEn
                                .Log_Smart_Debug_SmartCore__GetLogicalDisks_Error_getting_additional_information_about_disks,
                                e);
                        }
                    }

                    // The text is always built but written only when initial-value logging is on.
                    if (SSDControl.LogInitialValues)
                    {
                        stringLogicalDrives.AppendLine(Resources.ResourceControllerEn
                            .Log_Smart_Debug_SmartCore__GetLogicalDisks_________________________________________________________________);
                        
                        SSDControl.Log?.Info(stringLogicalDrives.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                SSDControl.Log?.Error(StringResolver.ResolveString(114143848), e);
            }

            return logicalDisks;
        }

        /// <summary>
        /// Removes only the first attribute whose Id equals the given byte. Later duplicates stay,
        /// and nothing happens when none match. Callers append the replacement right after.
        /// </summary>
        private static void RemoveSmartAttributeById(byte smartAttrId, List<SmartAttribute> attributes)
        {
            SmartAttribute attr = null;

            foreach (var listAttr in attributes)
            {
                if (listAttr.Id == smartAttrId)
                {
                    attr = listAttr;
                    break;
                }
            }

            if (attr != null)
            {
                attributes.Remove(attr);
            }
        }

        /// <summary>
        ///     Методо формирует список типов атрибутов <c>SmartAttributeType</c>
        /// </summary>
        /// <param name="type">Тип атрибута</param>
        /// <returns>Возвращает строку с типом атрибута</returns>
        private static string HexIdByteArray(SmartAttributeType type)
        {
            // Formats the enum's numeric value as two lowercase hex digits and drops one leading
            // zero. A value of 9 gives "09" and then "9", and 194 gives "c2", the same form
            // ParseSmartData stores in HexId.
            var stringSmartType = BitConverter.ToString(new[] {(byte) type}).ToLower();

            return !stringSmartType.StartsWith("0") ? stringSmartType : stringSmartType.Substring(1);
        }

        /// <summary>
        /// Builds one WQL query that selects drives by serial and reads each returned row into a
        /// Drive. Every property is read in its own try block, so a bad value sets a fallback and
        /// the drive is still kept.
        /// </summary>
        private static List<Drive> ReadDriveAttributes(IEnumerable<string> arrayDiskSerialNumbers)
        {
            var result = new List<Drive>();

            try
            {
                // The first serial and the later ones get different joining fragments, and each
                // serial goes through the same replacement before insertion. With no serials, the
                // base query runs unchanged.
                var query = StringResolver.ResolveString(114143825);
                var isFirst = true;

                foreach (var serialNumber in arrayDiskSerialNumbers)
                {
                    if (isFirst)
                    {
                        query = query + StringResolver.ResolveString(114143797) +
                                serialNumber.Replace(StringResolver.ResolveString(114143766),
                                    StringResolver.ResolveString(114144238)) +
                                StringResolver.ResolveString(114144229);
                    }
                    else
                    {
                        query = query + StringResolver.ResolveString(114144253) +
                                serialNumber.Replace(StringResolver.ResolveString(114143766),
                                    StringResolver.ResolveString(114144238)) +
                                StringResolver.ResolveString(114144229);
                    }

                    isFirst = false;
                }

                //Вызов WQL-запроса о HHD-дисках
                using var smartData = new ManagementObjectSearcher(query);
                using var smartDataRows = smartData.Get();

                // обрабатываем все найденные диски
                foreach (var queryObj in smartDataRows.Cast<ManagementObject>())
                {
                    // A fresh Drive for each row. A property missing from the row leaves the Drive
                    // default, while a read that throws sets the explicit fallback from its catch.
                    var drive = new Drive();

                    try
                    {
                        if (queryObj["Name"] != null)
                        {
                            drive.Name = queryObj["Name"].ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);

                        drive.Name = string.Empty;
                    }

                    try
                    {
                        if (queryObj["SerialNumber"] != null)
                        {
                            // The serial is trimmed here so the serial sets built later for SMU
                            // and the selection in ApplySmartBySerials compare without padding.
                            drive.SerialNumber = queryObj["SerialNumber"].ToString().Trim();
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);

                        drive.SerialNumber = string.Empty;
                    }

                    try
                    {
                        if (queryObj["FirmwareRevision"] != null)
                        {
                            drive.FirmwareVersion = queryObj["FirmwareRevision"].ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);

                        drive.FirmwareVersion = string.Empty;
                    }

                    try
                    {
                        if (queryObj["InterfaceType"] != null)
                        {
                            var interfaceType = queryObj["InterfaceType"].ToString();

                            // An interface reported as "USB" in any letter case is stored as "USB
                            // Attached SCSI". Every other value passes through unchanged.
                            if (interfaceType.Equals("USB", StringComparison.OrdinalIgnoreCase))
                            {
                                interfaceType = "USB Attached SCSI";
                            }

                            drive.InterfaceType = interfaceType;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);

                        drive.InterfaceType = string.Empty;
                    }

                    try
                    {
                        var size = queryObj["Size"];
                        // Only a boxed ulong is accepted. Null or any other numeric type gives a
                        // size of 0.
                        if (size is ulong)
                        {
                            drive.Size = (ulong) size;
                        }
                        else
                        {
                            drive.Size = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        drive.Size = 0;
                    }

                    try
                    {
                        if (queryObj["PNPDeviceID"] != null)
                        {
                            drive.PNPDeviceID = queryObj["PNPDeviceID"].ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);

                        drive.PNPDeviceID = string.Empty;
                    }

                    // DeviceId
                    try
                    {
                        if (queryObj["DeviceId"] != null)
                        {
                            var deviceId = queryObj["DeviceId"].ToString();
                            // Keeps the first run of digits, or the literal BAD, as DeviceID, so
                            // "\\.\PHYSICALDRIVE2" becomes "2". Without a match the full string is
                            // stored. GetDriveInfoBySerial uses the same pattern, so the two
                            // values compare equal in GetLogicalDisks.
                            var regex = new Regex(@"([\d]+|BAD)");
                            var matches = regex.Matches(deviceId);

                            if (matches.Count > 0 && matches[0].Groups.Count > 0)
                            {
                                if (matches[0].Groups["0"] != null)
                                    drive.DeviceID = matches[0].Groups["0"].ToString();
                                else
                                    drive.DeviceID =
                                        queryObj["DeviceId"].ToString();
                            }
                            else
                            {
                                drive.DeviceID = queryObj["DeviceId"].ToString();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        drive.DeviceID = string.Empty;
                    }

                    try
                    {
                        if (queryObj["Index"] != null)
                        {
                            // A conversion failure sets -1, which every matcher in this class
                            // treats as an unknown index.
                            drive.PhysicalDriveIndex = Convert.ToInt32(queryObj["Index"]);
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        drive.PhysicalDriveIndex = -1;
                    }

                    // PartitionsNumber
                    try
                    {
                        if (queryObj["Partitions"] != null)
                        {
                            drive.PartitionsNumber = Convert.ToInt32(queryObj["Partitions"]);
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        drive.PartitionsNumber = 0;
                    }

                    // Capabilities
                    try
                    {
                        var capabilitiesArray = queryObj["Capabilities"];
                        var capabilities = new List<Capability>();
                        if (capabilitiesArray != null)
                        {
                            // Capabilities arrive as a ushort array, and values not defined in the
                            // Capability enum are dropped. A value of another type makes the cast
                            // throw, which leaves Capabilities null.
                            foreach (int item in (ushort[]) capabilitiesArray)
                            {
                                if (Enum.IsDefined(typeof(Capability), item))
                                {
                                    capabilities.Add((Capability) item);
                                }
                            }

                            drive.Capabilities = capabilities;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        drive.Capabilities = null;
                    }

                    result.Add(drive);
                    queryObj.Dispose();
                }
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // Two specific HResult codes are logged and rethrown, so the caller gets the
                // exception instead of the drives read so far. Any other COM or general failure is
                // logged, and the partial list is returned.
                if (comEx.HResult == -2147023836 || comEx.HResult == -2147418110)
                {
                    SSDControl.Log?.Error("COM error:", comEx);
                    throw;
                }

                SSDControl.Log?.Error(StringResolver.ResolveString(114143367), comEx);
            }
            catch (Exception e)
            {
                SSDControl.Log?.Error(StringResolver.ResolveString(114143367), e);
            }

            // The serial sequence is enumerated a second time here, so it has to be re-enumerable
            // for the original serials to appear in the log.
            if (SSDControl.LogInitialValues)
            {
                var stringDrives = new StringBuilder();
                stringDrives.AppendLine();
                stringDrives.AppendLine(Resources.ResourceControllerEn
                    .Log__Debug_SmartCore__GetDrives_Winrm_SmartData);
                stringDrives.AppendLine($"count {result.Count}");

                foreach (var drive in result)
                {
                    stringDrives.AppendLine(drive.ToString());
                }

                foreach (var serialNumber in arrayDiskSerialNumbers)
                {
                    stringDrives.AppendLine("OriginalSerialNumber " + serialNumber);
                }

                stringDrives.AppendLine(Resources.ResourceControllerEn
                    .Log__Debug_SmartCore__GetDrives______________________________________);

                SSDControl.Log?.Info(stringDrives.ToString());
            }

            return result;
        }

        /// <summary>
        /// Reads two WMI result sets, logged under the state keys PhysicalMedia and SmartFailure.
        /// The first gives VendorSpecific bytes keyed by a resolved property. The second gives
        /// bytes that are parsed and assigned to each drive whose PNPDeviceID occurs in that same
        /// property.
        /// </summary>
        private static void GetPhysicalMedia(List<Drive> drives)
        {
            if (drives.Count == 0)
            {
                return;
            }

            // The map ignores case and is keyed by the first set's property. A later row with the
            // same key overwrites an earlier one.
            var dicBySerialNumber = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            var byteFound =
                TryQueryManagement(StringResolver.ResolveString(114143695),
                    StringResolver.ResolveString(114143704), "PhysicalMedia", out List<ManagementObject> physicalMediaData);
            
            // If the first query fails, the map stays empty and the second set is still parsed,
            // but with zeroed thresholds.
            if (byteFound)
            {
                foreach (var storagePhysicalMedia in physicalMediaData)
                {
                    try
                    {
                        var serialNumber = storagePhysicalMedia[StringResolver.ResolveString(114143563)] as string;
                        var dataPhysicalMedia = storagePhysicalMedia["VendorSpecific"] as byte[];
                        
                        if (!string.IsNullOrEmpty(serialNumber) && dataPhysicalMedia != null)
                        {
                            dicBySerialNumber[serialNumber] = dataPhysicalMedia;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.WarnOnce("PHYS-READ", Resources.ResourceControllerEn
                            .Log_Smart_GetPhysicalMedia_Failed_to_read_PhysicalMedia_row_, e);
                    }
                    finally
                    {
                        // Every ManagementObject handed over by TryQueryManagement is disposed
                        // here once it has been read.
                        storagePhysicalMedia.Dispose();
                    }
                }
            }

            var byteFailure =
                TryQueryManagement(StringResolver.ResolveString(114143695),
                    StringResolver.ResolveString(114142916), "SmartFailure", out List<ManagementObject> physicalMediaFailureData);
            
            // Without the second set, no drive gets attributes from this method, and
            // SmartAttributes keep whatever they had.
            if (!byteFailure)
            {
                return;
            }
            
            foreach (var storageFailurePredictData in physicalMediaFailureData)
            {
                try
                {
                    var dataPredictFailure = storageFailurePredictData["VendorSpecific"] as byte[];
                    
                    if (dataPredictFailure == null)
                    {
                        continue;
                    }

                    var smartPnp = storageFailurePredictData[StringResolver.ResolveString(114143563)] as string;
                    // A missing key leaves phyData null, which ParseListSmartData replaces with a
                    // zero-filled array.
                    dicBySerialNumber.TryGetValue(smartPnp ?? string.Empty, out var phyData);
                    // The second set's bytes are passed first, where ParseListSmartData reads
                    // record values. The first set's bytes are passed second and supply the
                    // thresholds.
                    var smartAttributes = ParseListSmartData(dataPredictFailure, phyData);

                    var instName = smartPnp ?? string.Empty;
                    foreach (var drive in drives)
                    {
                        var pnp = drive.PNPDeviceID ?? string.Empty;

                        // A case-insensitive containment test. Every drive whose PNPDeviceID
                        // occurs in the row's key gets this list, and they share one instance. An
                        // empty PNPDeviceID is found in any string, so such a drive takes each row
                        // in turn and keeps the last.
                        if (instName.IndexOf(pnp, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            drive.SmartAttributes = smartAttributes;
                        }
                    }
                }
                catch (Exception e)
                {
                    SSDControl.Log?.WarnOnce("SSDL-READ",
                        Resources.ResourceControllerEn.Log_Smart_GetNewSsdLifeRemaining_Failed_to_read_S_S_D_Life_Remaining_, e);
                }
                finally
                {
                    storageFailurePredictData.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the query in the given scope and copies every returned object into data, returning
        /// true only when enumeration completes. The stateKey is passed to the Once log calls so
        /// each kind of failure is reported per key.
        /// </summary>
        private static bool TryQueryManagement(
            string scope,
            string query,
            string stateKey,
            out List<ManagementObject> data)
        {
            data = new List<ManagementObject>();
            ManagementObjectCollection coll = null;
            ManagementObjectCollection.ManagementObjectEnumerator enumerator = null;

            try
            {
                using var searcher = new ManagementObjectSearcher(scope, query);
                coll = searcher.Get();
                enumerator = coll.GetEnumerator();

                // MoveNext has its own handler because WMI can fail partway through. That case
                // disposes the objects already added to data and returns false.
                while (true)
                {
                    try
                    {
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }
                    }
                    catch (ManagementException me)
                    {
                        SSDControl.Log?.InfoOnce(stateKey, StringResolver.ResolveString(114142735), me);
                        data.ForEach(o => o.Dispose());
                        return false;
                    }

                    data.Add((ManagementObject) enumerator.Current);
                }

                return true;
            }
            catch (ManagementException me)
            {
                SSDControl.Log?.InfoOnce(stateKey, StringResolver.ResolveString(114142735), me);
                return false;
            }
            catch (Exception e)
            {
                // Failures other than ManagementException are logged at warning level under the
                // same key, the objects already read are disposed, and the method returns false.
                SSDControl.Log?.WarnOnce(stateKey, Resources.ResourceControllerEn
                    .Log_Smart_TryQueryManagement_Cant_read_WMI_data_, e);
                data.ForEach(o => o.Dispose());
                return false;
            }
            finally
            {
                // The searcher, enumerator and collection are disposed on every path. After a full
                // read the objects in data stay alive for the caller to dispose.
                enumerator?.Dispose();
                coll?.Dispose();
            }
        }

        /// <summary>
        /// Reads drives and parses WMI SMART bytes for all of them, without attaching logical disks
        /// or consulting SMU or HddType.
        /// </summary>
        private static List<Drive> GetDrives(IEnumerable<string> arrayDiskSerialNumbers)
        {
            var drives = ReadDriveAttributes(arrayDiskSerialNumbers);

            GetPhysicalMedia(drives);

            return drives;
        }

        /// <summary>
        /// Runs one association query and maps the regex match from the antecedent value to the
        /// match from the dependent value. GetLogicalDisks looks each WMI volume's DeviceID up in
        /// this map.
        /// </summary>
        private static Dictionary<string, string> GetDriveByDeviceIdFromSystem()
        {
            var dicDriveSystem = new Dictionary<string, string>();

            try
            {
                using var query = new ManagementObjectSearcher(StringResolver.ResolveString(114143084));
                foreach (var baseObj in query.Get().Cast<ManagementObject>())
                {
                    try
                    {
                        // A missing property or a null value throws here, and the per-row handler
                        // logs it and skips that row.
                        var dependent = baseObj[StringResolver.ResolveString(114143059)].ToString();
                        var antecedent = baseObj[StringResolver.ResolveString(114143010)].ToString();
                        var regex = new Regex(StringResolver.ResolveString(114143026));
                        var matches = regex.Matches(dependent);
                        string deviceId = null;
                        string deviceIdAntecedent = null;

                        if (matches.Count > 0 && matches[0].Groups.Count > 0)
                        {
                            // Only the whole first match is kept from each side. A side without a
                            // match stays null and keeps the row out of the map.
                            deviceId = matches[0].Groups["0"].ToString();
                        }

                        matches = regex.Matches(antecedent);

                        if (matches.Count > 0 && matches[0].Groups.Count > 0)
                        {
                            deviceIdAntecedent = matches[0].Groups["0"].ToString();
                        }

                        // Dictionary.Add throws on a duplicate key, and the row handler catches
                        // it, so the first row for a key wins.
                        if (!string.IsNullOrEmpty(deviceIdAntecedent) && !string.IsNullOrEmpty(deviceId))
                        {
                            dicDriveSystem.Add(deviceIdAntecedent, deviceId);
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(StringResolver.ResolveString(114143007), e);
                    }
                }
            }
            catch (Exception e)
            {
                SSDControl.Log?.Error(Resources.ResourceControllerEn
                    .Log_Smart_Debug_SmartCore__GetDriveByDeviceIdFromSystem__________________________________________Something_went_wrong_while_trying_to_get_the_number_of_Disk_DeviceId_drive_match____________________________________________,
                    e);
            }

            return dicDriveSystem;
        }

        /// <summary>
        /// Has the same shape as GetDriveByDeviceIdFromSystem but runs a different query. It maps
        /// the antecedent match to a device number, narrowing the dependent match with the
        /// digit-or-BAD regex so it equals Drive.DeviceID.
        /// </summary>
        private static Dictionary<string, string> GetDriveInfoBySerial()
        {
            var dicDrivePnp = new Dictionary<string, string>();

            try
            {
                using var query = new ManagementObjectSearcher(StringResolver.ResolveString(114142336));
                foreach (var baseObj in query.Get().Cast<ManagementObject>())
                {
                    try
                    {
                        var dependent = baseObj[StringResolver.ResolveString(114143059)].ToString();
                        var antecedent = baseObj[StringResolver.ResolveString(114143010)].ToString();
                        var regex = new Regex(StringResolver.ResolveString(114143026));
                        var matches = regex.Matches(dependent);
                        string deviceId = null;
                        string pnp = null;

                        if (matches.Count > 0 && matches[0].Groups.Count > 0)
                        {
                            deviceId = matches[0].Groups["0"].ToString();
                        }

                        matches = regex.Matches(antecedent);

                        if (matches.Count > 0 && matches[0].Groups.Count > 0)
                        {
                            pnp = matches[0].Groups["0"].ToString();
                        }

                        if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(pnp))
                        {
                            // The first run of digits wins. A match such as "Disk #1, Partition
                            // #0" reduces to "1", and text with no digits and no BAD is kept
                            // whole.
                            regex = new Regex(@"([\d]+|BAD)");
                            matches = regex.Matches(deviceId);
                            if (matches.Count > 0 && matches[0].Groups.Count > 0)
                            {
                                deviceId = matches[0].Groups["0"].ToString();
                            }
                        }

                        if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(pnp))
                        {
                            // A duplicate key throws here and is logged by the row handler, which
                            // keeps the first mapping.
                            dicDrivePnp.Add(pnp, deviceId);
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(StringResolver.ResolveString(114142325), e);
                    }
                }
            }
            catch (Exception e)
            {
                SSDControl.Log?.Error(Resources.ResourceControllerEn
                    .Log_Smart_Debug_SmartCore__GetDriveInfoBySerial__________________________________________Something_went_wrong_while_trying_to_get_the_number_of_Disk_DeviceId_SerialNumber_match____________________________________________,
                    e);
            }

            return dicDrivePnp;
        }

        /// <summary>
        /// Reads every row of one WMI query into LogicalDisk objects. A row without a DeviceId is
        /// skipped entirely, because DeviceID is the key GetLogicalDisks joins on.
        /// </summary>
        private static List<LogicalDisk> ReadLogicalDisks()
        {
            var logicalDisks = new List<LogicalDisk>();

            try
            {
                using var q = new ManagementObjectSearcher(StringResolver.ResolveString(114142710));
                
                foreach (var baseObj in q.Get().Cast<ManagementObject>())
                {
                    var logicalDisk = new LogicalDisk();

                    try
                    {
                        if (baseObj["DeviceId"] != null)
                        {
                            logicalDisk.DeviceID = baseObj["DeviceId"].ToString();
                        }
                        else
                        {
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        continue;
                    }

                    try
                    {
                        if (baseObj[StringResolver.ResolveString(114142632)] != null)
                        {
                            logicalDisk.Name = baseObj[StringResolver.ResolveString(114142632)].ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);

                        logicalDisk.Name = string.Empty;
                    }

                    try
                    {
                        if (baseObj[StringResolver.ResolveString(114142629)] != null)
                        {
                            logicalDisk.Label = baseObj[StringResolver.ResolveString(114142629)].ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        logicalDisk.Label = string.Empty;
                    }

                    try
                    {
                        if (baseObj[StringResolver.ResolveString(114142644)] != null)
                        {
                            logicalDisk.FileSystem = baseObj[StringResolver.ResolveString(114142644)].ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);

                        logicalDisk.FileSystem = string.Empty;
                    }

                    try
                    {
                        // Size and free space share one handler, so a failure on either zeroes
                        // both. Values that are not a boxed ulong leave the LogicalDisk defaults.
                        var size = baseObj["Size"];
                        if (size is ulong)
                        {
                            logicalDisk.Size = (ulong) size;
                        }

                        var freeSpace = baseObj[StringResolver.ResolveString(114142619)];
                        if (freeSpace is ulong)
                        {
                            logicalDisk.FreeSpace = (ulong) freeSpace;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        logicalDisk.Size = 0;
                        logicalDisk.FreeSpace = 0;
                    }

                    try
                    {
                        if (baseObj[StringResolver.ResolveString(114142571)] != null)
                        {
                            // Both a null value and a failed conversion give 0. DriveType below
                            // follows the same rule.
                            logicalDisk.MediaType =
                                Convert.ToInt32(baseObj[StringResolver.ResolveString(114142571)]);
                        }
                        else
                        {
                            logicalDisk.MediaType = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        logicalDisk.MediaType = 0;
                    }

                    try
                    {
                        if (baseObj[StringResolver.ResolveString(114142587)] != null)
                            logicalDisk.DriveType =
                                Convert.ToInt32(baseObj[StringResolver.ResolveString(114142587)]);
                        else
                        {
                            logicalDisk.DriveType = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        SSDControl.Log?.Error(e);
                        logicalDisk.DriveType = 0;
                    }

                    logicalDisks.Add(logicalDisk);
                }
            }
            catch (Exception e)
            {
                SSDControl.Log?.Error(e);
            }

            // A failed query is logged and keeps the volumes read before it, so this log reports
            // only that partial count.
            if (SSDControl.LogInitialValues)
            {
                var stringLogicalDrivesList = new StringBuilder();
                stringLogicalDrivesList.AppendLine();
                stringLogicalDrivesList.AppendLine(Resources.ResourceControllerEn
                    .Log_Smart_Debug_SmartCore__GetLogicalDisks_Winrm_results_of_all_logical_drives);
                stringLogicalDrivesList.AppendLine($"count {logicalDisks.Count}");

                foreach (var logicalDrive in logicalDisks)
                {
                    stringLogicalDrivesList.AppendLine(logicalDrive.ToString());
                }

                stringLogicalDrivesList.AppendLine(Resources.ResourceControllerEn
                    .Log_Smart_Debug_SmartCore__GetLogicalDisks______________________________________);

                SSDControl.Log?.Info(stringLogicalDrivesList.ToString());
            }

            return logicalDisks;
        }

        /// <summary>
        ///     Метод декодирования битовых значений SMART атрибутов и возвращает массив из заполненных атрибутов
        /// </summary>
        /// <param name="dataPhysicalMedia">Массив битовых значений SMART данных в виде байт</param>
        /// <param name="dataPredictFailure">Массив битовых данных SMART</param>
        /// <returns>
        ///     Возвращает массив из заполненных атрибутов
        /// </returns>
        private static List<SmartAttribute> ParseListSmartData(byte[] dataPhysicalMedia,
            byte[] dataPredictFailure)
        {
            // Walks the value bytes in 12-byte records that start at offset 2, pairing each record
            // with the same offset in the threshold array. Records whose id byte is 0 are skipped.
            byte[] byteThresholdArray = null;
            var result = new List<SmartAttribute>();

            // A null or empty value array gives an empty list, and the threshold array is then
            // never looked at.
            if (dataPhysicalMedia == null || dataPhysicalMedia.Length == 0)
            {
                return result;
            }

            // A missing or shorter threshold array is replaced by zeros of the value array's
            // length. The id test in ParseSmartData then fails for every non-zero id, and
            // Threshold stays unset.
            if (dataPredictFailure == null || dataPredictFailure.Length < dataPhysicalMedia.Length)
            {
                dataPredictFailure = new byte[dataPhysicalMedia.Length];
            }

            byteThresholdArray = dataPredictFailure;

            // Trace with a 30-byte value array: records are read at 2 and 14. At 26, 26+5 >= 30
            // returns null, i becomes 38, and the loop ends.
            var i = 2;

            // The loop ends only because ParseSmartData always advances i in its finally block,
            // including when it returns null or catches an exception.
            while (i < dataPhysicalMedia.Length && i < byteThresholdArray.Length)
            {
                var smartAtt = ParseSmartData(dataPhysicalMedia, byteThresholdArray, ref i, 12);

                if (smartAtt != null)
                {
                    result.Add(smartAtt);
                }
            }

            return result;
        }

        /// <summary>
        ///     Методо декодирует битовые значения SMART атрибутов и возвращает заполненный SMART атрибут
        /// </summary>
        /// <param name="byteValuesArray">Массив битовых значений SMART данных в виде байт</param>
        /// <param name="byteThresholdArray">Массив битовых данных SMART</param>
        /// <param name="valuesTag">Сдвиг позиции считывания</param>
        /// <param name="attributeSize">Длина атрибута</param>
        /// <returns>
        ///     Возвращает SMART атрибут
        /// </returns>
        private static SmartAttribute ParseSmartData(byte[] byteValuesArray, byte[] byteThresholdArray, ref int valuesTag,
            int attributeSize)
        {
            // Reads one record at valuesTag: the id at +0, status at +1, value at +3, worst at +4,
            // and raw bytes at +5 and +6. The threshold record at the same offset holds the id at
            // +0 and the threshold at +1.
            try
            {
                var sd = new SmartAttribute();

                // Both arrays must reach offset +5, or the record is treated as absent. The offset
                // still advances through the finally block.
                if (valuesTag + 5 >= byteValuesArray.Length)
                {
                    return null;
                }

                if (valuesTag + 5 >= byteThresholdArray.Length)
                {
                    return null;
                }

                var smartId = byteValuesArray[valuesTag];

                // An id of 0 marks an empty slot, which is left out of the result.
                if (smartId == 0)
                {
                    return null;
                }

                sd.Id = smartId;
                // HexId is lowercase hex without padding, so id 9 gives "9" and id 194 gives "c2",
                // matching the output of HexIdByteArray.
                sd.HexId = Convert.ToString(smartId, 16);
                sd.Status = byteValuesArray[valuesTag + 1];
                sd.Value = byteValuesArray[valuesTag + 3]; // Normalized value from 0 - 100 (some value altered by manufacturers algorithms)
                sd.Worst = byteValuesArray[valuesTag + 4]; // Minimum normalized value from 0 - 100 ever recorded for this attribute, Not supported by all drives.
                sd.RawValue1 =
                    byteValuesArray[valuesTag +
                                    5]; // The actual value of the attribute. May be used by manufacturer's algorithms to get the Normalized value.
                sd.RawValue2 = byteValuesArray[valuesTag + 6];

                sd.Type = SmartAttributeType.Undefined;
                // Ids with no SmartAttributeType member stay Undefined but are still returned with
                // their bytes.
                if (Enum.IsDefined(typeof(SmartAttributeType), smartId))
                {
                    sd.Type = (SmartAttributeType) smartId;
                }

                // The threshold is taken only when the threshold record at the same offset carries
                // the same id. A mismatch is logged at debug level, and Threshold keeps its
                // default.
                if (smartId == byteThresholdArray[valuesTag])
                {
                    sd.Threshold = byteThresholdArray[
                        valuesTag +
                        1]; // Minimum normalized value of this attribute. This value may not be the same for all attributes. Threshold values are set by the drive manufacturer
                }
                else
                {
                    SSDControl.Log?.Debug(string.Format(StringResolver.ResolveString(114142480), smartId));
                }

                return sd;
            }
            catch (Exception e)
            {
                // Any exception, such as an index past the end of an array, yields null for this
                // record instead of stopping the whole parse.
                SSDControl.Log?.Error(
                    Resources.ResourceControllerEn.Log_Smart_ParseSmartData_Something_went_wrong_while_trying_to_get_SMART_data_from_WMI_model_with_SMART,
                    e);
                return null;
            }
            finally
            {
                // Advancing here means the caller's position moves on by attributeSize on every
                // path, including early nulls and caught exceptions.
                valuesTag = valuesTag + attributeSize;
            }
        }
    }
}
