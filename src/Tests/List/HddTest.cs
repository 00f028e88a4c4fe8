/*
 * Checks one logical disk of the local machine against configured requirements, using the WMI
 * class Win32_LogicalDisk. DoSlave finds the disk whose Caption equals the Volume parameter. For
 * each optional parameter that is set (Size, FileSystem, FreeSpace, DriveType,
 * CompressionAllowed), it compares the value with the matching disk property, adds one
 * TestParamsResult and folds the outcome into the overall status. CheckParams validates the same
 * parameter names and values and returns a list of error messages. DoSlave dereferences the Volume
 * parameter without a null check, so a present Volume is a precondition that CheckParams reports
 * when it is broken.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using EVVOLOR.Base;
using EVVOLOR.Base.Extensions;
using EVVOLOR.Base.Tests;
using Properties = EVVOLOR.Base.Properties;

namespace EVVOLOR.Tests.List
{
    /// <summary>
    /// Test of type CheckHDD. Parameter names are matched case-insensitively by upper-casing both
    /// sides in every lookup.
    /// </summary>
    [Serializable]
    public class HddTest: BaseTest
    {
        public HddTest(TestParameterCollection parameters) : base(parameters)
        {
        }

        public override int StartProgressPercent => 50;




        /// <summary>
        /// Inserted into every error message that CheckParams formats.
        /// </summary>
        public override string TestType
        {
            get { return "CheckHDD"; }
        }
        /// <summary>
        /// Type of hard drive
        /// </summary>
        public enum DriveTypeEnum
        {
            /// <summary>
            /// The numbers follow the DriveType codes that Win32_LogicalDisk reports. DoSlave casts
            /// the WMI value to this enum only to show its Description text via GetEnumDescription,
            /// and CheckParams accepts exactly the range 0 to 6.
            /// </summary>
            [Description("Unknown")]
            Unknown = 0,
            [Description("No Root Directory")]
            NoRootDirectory = 1,
            [Description("Removable Disk")]
            RemovableDisk = 2,
            [Description("Local Disk")]
            LocalDisk = 3,
            [Description("Network Drive")]
            NetworkDrive = 4,
            [Description("Compact Disc")]
            CompactDisc = 5,
            [Description("RAM Disk")]
            RAMDisk = 6
        }

        /// <summary>
        /// Starts with result false and sets it true only when a disk matches Volume; each later
        /// check can only turn it false, so the status is the AND of all configured checks. Any
        /// exception other than ManagementException leaves the method.
        /// </summary>
        public override TestResult DoSlave(TestArgument arg)
        {
            TestResult testResult = new TestResult()
            {
                StartDate = DateTime.Now,
            };
            bool result = false;
            // Stays false unless some disk's Caption matched, which decides whether the not-found
            // entry is added after the loop.
            bool volumeInfoResult = false;

            try
            {
                // The dot addresses the local computer's cimv2 namespace.
                ManagementScope scope = new ManagementScope("\\\\.\\ROOT\\cimv2");
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_LogicalDisk");

                string drive = "";

                using (var searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection queryCollection = searcher.Get())
                {
                    var testPar = Parameters.Where(x => x.Name.ToUpper() == "Volume".ToUpper()).FirstOrDefault();
                    // A bare letter gets a colon so it matches WMI captions: "c" becomes "C:". A
                    // value that already holds a colon is only upper-cased. If Volume is missing,
                    // testPar is null and this throws a NullReferenceException, which the
                    // ManagementException handler does not catch.
                    drive = (testPar.Value.Contains(":") ? testPar.Value : testPar.Value + ":").ToUpper();

                    foreach (ManagementObject m in queryCollection)
                    {
                        bool currentResult = m["Caption"].ToString().ToUpper() == drive;
                        if (currentResult)
                        {
                            volumeInfoResult = currentResult;
                            testResult.ParamsResult.Add(new TestParamsResult("Volume".ToUpper())
                            {
                                StartDate = testResult.StartDate,
                                EndDate = DateTime.Now,
                                TestStatus = currentResult ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                Value = string.Format(currentResult ? Properties.Resources.TestResult_DiskFound : Properties.Resources.TestResult_DiskNotFound, drive)
                            });
                            // Always true at this point, so each following "if (result)" block
                            // simply ANDs in its own outcome.
                            result = currentResult;

                            testPar = Parameters.Where(x => x.Name.ToUpper() == "Size".ToUpper()).FirstOrDefault();
                            UInt64 sizeToCheck = 0;
                            // A value that does not parse as an unsigned number, such as "-1" or
                            // "abc", skips the size check without adding any entry.
                            if (testPar != null && UInt64.TryParse(testPar.Value, out sizeToCheck))
                            {
                                // A drive with no media reports no size, which counts as 0.
                                var size = Convert.ToUInt64(m["Size"]);
                                // Converts bytes to whole MiB with integer division. For example,
                                // 1073741824 bytes gives 1024, so a required Size of "1024" passes
                                // and "1025" fails.
                                size = size / 1024 / 1024;
                                currentResult = sizeToCheck <= size;

                                testResult.ParamsResult.Add(new TestParamsResult("Size".ToUpper())
                                {
                                    StartDate = testResult.StartDate,
                                    EndDate = DateTime.Now,
                                    TestStatus = currentResult ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                    Value = string.Format(currentResult ? Properties.Resources.TestResult_DiskSizeCorrespondsRequirement : Properties.Resources.TestResult_DiskSizeDoesNotCorrespondsRequirement, drive)
                                });
                                if (result)
                                {
                                    result = currentResult;
                                }
                            }

                            testPar = Parameters.Where(x => x.Name.ToUpper() == "FileSystem".ToUpper()).FirstOrDefault();
                            var systemToCheck = testPar?.Value?.ToUpper();
                            if (testPar != null && !String.IsNullOrWhiteSpace(systemToCheck))
                            {
                                // Convert.ToString gives an empty string for a missing value, and
                                // because the split drops empty entries, a disk without a file
                                // system never matches.
                                var fileSystem = Convert.ToString(m["FileSystem"]).ToUpper();
                                // Tests whether the setting lists the disk's file system, so a
                                // list such as "NTFS,FAT32" accepts either one, but not FAT.
                                currentResult = systemToCheck.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(fileSystem);
                                // Unlike the other checks, the message shows the disk's actual
                                // file system whether or not it matched.
                                testResult.ParamsResult.Add(new TestParamsResult("FileSystem".ToUpper())
                                {
                                    StartDate = testResult.StartDate,
                                    EndDate = DateTime.Now,
                                    TestStatus = currentResult ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                    Value = string.Format(Properties.Resources.TestResult_FileSystemOfDiskIs, fileSystem)
                                });
                                if (result)
                                {
                                    result = currentResult;
                                }
                            }

                            testPar = Parameters.Where(x => x.Name.ToUpper() == "FreeSpace".ToUpper()).FirstOrDefault();
                            UInt64 freeSpace = 0;
                            // As with Size, a value that cannot be parsed skips the check.
                            if (testPar != null && UInt64.TryParse(testPar.Value, out freeSpace))
                            {
                                var size = Convert.ToUInt64(m["FreeSpace"]);
                                // Same MiB conversion as Size. A disk with 10 GiB free gives
                                // 10240, which meets a requirement of "10240" or less.
                                size = size / 1024 / 1024;

                                currentResult = (freeSpace <= size);

                                testResult.ParamsResult.Add(new TestParamsResult("FreeSpace".ToUpper())
                                {
                                    StartDate = testResult.StartDate,
                                    EndDate = DateTime.Now,
                                    TestStatus = currentResult ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                    Value = string.Format(currentResult ? Properties.Resources.TestResult_FreeSpaceOnDiskCorrespondsRequirement : Properties.Resources.TestResult_FreeSpaceOnDiskDoesNotCorrespondsRequirement, drive)
                                });
                                if (result)
                                {
                                    result = currentResult;
                                }
                            }

                            testPar = Parameters.Where(x => x.Name.ToUpper() == "DriveType".ToUpper()).FirstOrDefault();
                            var driveTypeToCheck = testPar?.Value;
                            if (testPar != null && !String.IsNullOrWhiteSpace(driveTypeToCheck))
                            {
                                var driveType = m["DriveType"].ToString();
                                // Compares raw strings, so "3" matches a local disk but "03" or "
                                // 3" does not.
                                currentResult = driveTypeToCheck == driveType;

                                testResult.ParamsResult.Add(new TestParamsResult("DriveType".ToUpper())
                                {
                                    StartDate = testResult.StartDate,
                                    EndDate = DateTime.Now,
                                    TestStatus = currentResult ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                    Value = string.Format(currentResult ? Properties.Resources.TestResult_DriveTypeCorrespondsRequirement : Properties.Resources.TestResult_DriveTypeDoesNotCorrespondsRequirement, ((DriveTypeEnum)Int32.Parse(driveType)).GetEnumDescription())
                                });
                                if (result)
                                {
                                    result = currentResult;
                                }
                            }

                            testPar = Parameters.Where(x => x.Name.ToUpper() == "CompressionAllowed".ToUpper()).FirstOrDefault();
                            // Trimmed and upper-cased so that " true " compares as TRUE.
                            var compressingToCheck = testPar?.Value?.Trim().ToUpper();
                            if (testPar != null && !String.IsNullOrWhiteSpace(compressingToCheck))
                            {
                                // The WMI boolean becomes "True" or "False", and upper-casing
                                // gives TRUE or FALSE to match the parameter.
                                var compressing = Convert.ToString(m["Compressed"]).ToUpper();
                                currentResult = compressingToCheck == compressing;

                                testResult.ParamsResult.Add(new TestParamsResult("CompressionAllowed".ToUpper())
                                {
                                    StartDate = testResult.StartDate,
                                    EndDate = DateTime.Now,
                                    TestStatus = currentResult ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                                    Value = string.Format(currentResult ? Properties.Resources.TestResult_LogicalDiskPartitionSupportsFileBasedCompression : Properties.Resources.TestResult_LogicalDiskPartitionDoesNotSupportFileBasedCompression, drive)
                                });
                                if (result)
                                {
                                    result = currentResult;
                                }
                            }

                            testResult.EndDate = DateTime.Now;
                            // Set once per matching disk, after all its checks have been ANDed
                            // into result.
                            testResult.TestStatus = result ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                        }
                    }
                }
                // Reached when no Caption matched. result is still false here, so the entry always
                // reads not found and the test fails.
                if (!volumeInfoResult)
                {
                    testResult.ParamsResult.Add(new TestParamsResult("Volume".ToUpper())
                    {
                        StartDate = testResult.StartDate,
                        EndDate = DateTime.Now,
                        TestStatus = volumeInfoResult ? TestStatusEnum.Successfull : TestStatusEnum.Failed,
                        Value = string.Format(volumeInfoResult ? Properties.Resources.TestResult_DiskFound : Properties.Resources.TestResult_DiskNotFound, drive)
                    });
                    testResult.EndDate = DateTime.Now;
                    testResult.TestStatus = result ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                }
            }
            catch (ManagementException)
            {
                testResult.EndDate = DateTime.Now;
                testResult.TestStatus = TestStatusEnum.Failed;
            }
            return testResult;
        }

        /// <summary>
        /// Adds to the base class's errors and returns the whole list. Volume problems return at
        /// once, so none of the later checks run.
        /// </summary>
        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            var parametersErrors = base.CheckParams(parameters);
            var availableParams = new List<string> { "Volume",
                                                     "Size",
                                                     "FreeSpace",
                                                     "FileSystem",
                                                     "DriveType",
                                                     "CompressionAllowed"
            };
            var availableParamsAsString = string.Join(", ", availableParams);

            ChecksDuplicates(availableParams, parametersErrors, TestType);

            try
            {
                // Single throws when Volume is absent or appears more than once under any casing;
                // the catch reports both as a missing required parameter.
                var logicalDiskParameter =
                    Parameters.Where(x => x.Name.ToUpper() == "Volume".ToUpper()).Single();

                if (logicalDiskParameter.Value == null || String.IsNullOrWhiteSpace(logicalDiskParameter.Value))
                {
                    parametersErrors.Add(string.Format(Properties.Resources.Error_ParameterRequired, "Volume", TestType));
                    return parametersErrors;
                }
                // The trimmed length must be 1, but the letter test runs on the untrimmed text.
                // "C" passes, while "C:", "CD" and " C" are rejected.
                if (logicalDiskParameter.Value.Trim().Length != 1 || !logicalDiskParameter.Value.All(Char.IsLetter))
                {
                    parametersErrors.Add(string.Format(Properties.Resources.Error_ParameterMustContainOneChar, "Volume", TestType));
                    return parametersErrors;
                }
            }
            catch
            {
                parametersErrors.Add(string.Format(Properties.Resources.Error_ParameterRequired, "Volume", TestType));
                return parametersErrors;
            }

            // The limit allows one entry for each accepted name.
            if (parameters == null || parameters.Count == 0 || parameters.Count > availableParams.Count)
            {
                parametersErrors.Add(string.Format(Properties.Resources.Error_CommandWrongParams, TestType, availableParamsAsString));
            }


            ChecksAllowedParameters(availableParams, parametersErrors);
            OneOrMoreParametersMustHaveValue(availableParamsAsString, parametersErrors);



            var testParSize = Parameters.Where(x => x.Name.ToUpper() == "Size".ToUpper()).FirstOrDefault();
            if (testParSize != null && !String.IsNullOrWhiteSpace(testParSize.Value))
            {
                // A minus sign gives the invalid-values message instead of the parse message. "-5"
                // reports invalid values and "abc" reports a parse error.
                if (testParSize.Value.Contains("-"))
                {
                    parametersErrors.Add(string.Format(Properties.Resources.Error_CommandParameterDoesntContainValidValues, "Size", TestType));
                }
                else
                {
                    UInt64 dummy;
                    if (!UInt64.TryParse(testParSize.Value, out dummy))
                    {
                        parametersErrors.Add(string.Format(Properties.Resources.Error_CantParseParameterFromCommand, "Size", TestType));
                    }
                }
            }
            var testParFreeSpace = Parameters.Where(x => x.Name.ToUpper() == "FreeSpace".ToUpper()).FirstOrDefault();
            if (testParFreeSpace != null && !String.IsNullOrWhiteSpace(testParFreeSpace.Value))
            {
                UInt64 freeSpace;
                // Only values that fail to parse are examined further. As with Size, "-5" reports
                // invalid values and "abc" reports a parse error.
                if (!UInt64.TryParse(testParFreeSpace.Value, out freeSpace))
                {
                    if (testParFreeSpace.Value.Contains("-"))
                    {
                        parametersErrors.Add(string.Format(Properties.Resources.Error_CommandParameterDoesntContainValidValues, "FreeSpace", TestType));
                    }
                    else
                    {
                        UInt64 dummy;
                        if (!UInt64.TryParse(testParFreeSpace.Value, out dummy))
                        {
                            parametersErrors.Add(string.Format(Properties.Resources.Error_CantParseParameterFromCommand, "FreeSpace", TestType));
                        }
                    }
                }
            }
            var testParFileSystem = Parameters.Where(x => x.Name.ToUpper() == "FileSystem".ToUpper()).FirstOrDefault();
            if (testParFileSystem != null && !String.IsNullOrWhiteSpace(testParFileSystem.Value))
            {
                // Only a substring test, so "NTFS;EXFAT" passes here. DoSlave then matches each
                // listed entry as a whole word.
                if (!testParFileSystem.Value.ToUpper().Contains("NTFS") && !testParFileSystem.Value.ToUpper().Contains("FAT32"))
                {
                    parametersErrors.Add(string.Format(Properties.Resources.Error_CommandParameterDoesntContainValidValues, "FileSystem", TestType));
                }
            }
            var testParDriveType = Parameters.Where(x => x.Name.ToUpper() == "DriveType".ToUpper()).FirstOrDefault();
            if (testParDriveType != null && !String.IsNullOrWhiteSpace(testParDriveType.Value))
            {
                int x;
                // A value that is not an integer, such as "x", gets the parse message. An integer
                // outside 0 to 6, such as "7", gets the invalid-values message below.
                if (!Int32.TryParse(testParDriveType.Value, out x))
                {
                    parametersErrors.Add(string.Format(Properties.Resources.Error_CantParseParameterFromCommand, "DriveType", TestType));
                }
                else
                {
                    int dummy = -1;
                    if (testParDriveType != null && !String.IsNullOrWhiteSpace(testParDriveType.Value) && Int32.TryParse(testParDriveType.Value, out dummy))
                    {
                        // Keeps the code inside DriveTypeEnum's range.
                        if (dummy < 0 || dummy > 6)
                        {
                            parametersErrors.Add(string.Format(Properties.Resources.Error_CommandParameterDoesntContainValidValues, "DriveType", TestType));
                        }
                    }
                }
            }
            var testParCompressionAllowed = Parameters.Where(x => x.Name.ToUpper() == "CompressionAllowed".ToUpper()).FirstOrDefault();
            // The trimmed, upper-cased value must be exactly TRUE or FALSE, as DoSlave compares it.
            if (testParCompressionAllowed != null && !String.IsNullOrWhiteSpace(testParCompressionAllowed.Value) && (testParCompressionAllowed.Value.Trim().ToUpper() != "TRUE" && testParCompressionAllowed.Value.Trim().ToUpper() != "FALSE"))
            {
                parametersErrors.Add(string.Format(Properties.Resources.Error_CommandParameterDoesntContainValidValues, "CompressionAllowed", TestType));
            }

            return parametersErrors;
        }
    }
}
