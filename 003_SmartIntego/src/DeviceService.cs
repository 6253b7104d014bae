/*
 * Wraps native card-type and lock-programming calls in managed methods that check arguments, write
 * trace logs of inputs and outputs, and mostly turn a nonzero native result into a
 * NativeMethods.Win32Exception carrying the library's error text. Each method first passes the
 * name of the library it calls to CertificateValidator.Validate. It then builds a
 * NativeMethods.Device: direct device types use a zero address and version, while a lock node uses
 * the address and the version read back by ReadLockNode. Lock passwords are 16-byte arrays, which
 * CreateKey or CreateKey2 derive from text, and secret values are logged as "*". ProgramLock sends
 * the lock setup, the whitelist and optional door monitoring in that order and stops at the first
 * failing step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SmartIntego
{
    #region DeviceService
    /// <summary>
    /// DebuggerStepThrough makes the debugger step over these wrappers rather than into them.
    /// </summary>
    [DebuggerStepThrough]
    public sealed class DeviceService : ServiceBase
    {
        #region Baltech functions
        /// <summary>
        /// Fetches the parameter list for a card template id. The items are traced before the
        /// result is checked, so a failing call still logs whatever came back; values show only as
        /// "*".
        /// </summary>
        public NativeMethods.CardParam[] GetCardTypeParams(int cardTmplId)
        {
            CertificateValidator.Validate("SVBaltechLib.dll");
            Logger.Log.Write(Verbosity.Trace, "cardTmplId={0}", cardTmplId);
            var result = NativeMethods.GetCardTypeParams(cardTmplId, out var cardParams);

            // Log the CardParam items retrieved.
            if (Logger.Log.Verbosity >= Verbosity.Trace)
            {
                cardParams.ForEach(x => Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Value=\"{1}\", Flags={2}, Type={3}", x.Name, "*", x.Flags, x.Type));
            }

            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("GetCardTypeParams", result, NativeMethods.GetErrorString(result));
            }

            return cardParams;
        }

        /// <summary>
        /// Unlike the getters, this returns the native result code instead of throwing, so a
        /// nonzero value is a verification outcome the caller has to interpret.
        /// </summary>
        public int VerifyCardTypeParam(int cardTmplId, NativeMethods.CardParam cardParam)
        {
            CertificateValidator.Validate("SVBaltechLib.dll");
            Logger.Log.Write(Verbosity.Trace, "cardTmplId={0}", cardTmplId);
            var result = NativeMethods.VerifyCardTypeParam(cardTmplId, cardParam);
            Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Value=\"{1}\", Flags={2}, Type={3}, Result={4}", cardParam.Name, "*", cardParam.Flags, cardParam.Type, result);
            return result;
        }

        /// <summary>
        /// Returns the allowed values for one named parameter of a template.
        /// </summary>
        public string[] GetCardTypeParamValues(int cardTmplId, string cardParamName)
        {
            CertificateValidator.Validate("SVBaltechLib.dll");
            Logger.Log.Write(Verbosity.Trace, "cardTmplId={0}, cardParamName=\"{1}\"", cardTmplId, cardParamName);
            var result = NativeMethods.GetCardTypeParamValues(cardTmplId, cardParamName, out var values);

            // Log the items retrieved.
            if (Logger.Log.Verbosity >= Verbosity.Trace)
            {
                // Each entry is written as "*", so the log shows only how many values came back.
                values.ForEach(x => Logger.Log.Write(Verbosity.Trace, "Value=\"*\""));
            }

            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("GetCardTypeParamValues", result, NativeMethods.GetErrorString(result));
            }

            return values;
        }
        #endregion

        #region Lock functions
        /// <summary>
        /// WnmInitialize, WnmPreProcess, WnmPostProcess and WnmRelease each forward a single native
        /// call and throw on a nonzero result; none of them checks that the others were called
        /// first.
        /// </summary>
        public void WnmInitialize(string workingDirectory)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            Logger.Log.Write(Verbosity.Trace, "workingDirectory=\"{0}\"", workingDirectory);
            var result = NativeMethods.WnmInitialize(workingDirectory);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("WnmInitialize", result, NativeMethods.GetErrorString(result));
            }
        }

        public void WnmRelease()
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            Logger.Log.Write(Verbosity.Trace, "...");
            var result = NativeMethods.WnmRelease();
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("WnmRelease", result, NativeMethods.GetErrorString(result));
            }
        }

        public void WnmPreProcess()
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            Logger.Log.Write(Verbosity.Trace, "...");
            // Pre-processing passes null as its only argument, whereas initialize and post-process
            // pass the caller's working directory.
            var result = NativeMethods.WnmPreProcess(null);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("WnmPreProcess", result, NativeMethods.GetErrorString(result));
            }
        }

        public void WnmPostProcess(string workingDirectory)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            Logger.Log.Write(Verbosity.Trace, "workingDirectory=\"{0}\"", workingDirectory);
            var result = NativeMethods.WnmPostProcess(workingDirectory);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("WnmPostProcess", result, NativeMethods.GetErrorString(result));
            }
        }

        /// <summary>
        /// Reads the connected device version, then the lock's identity, version and equipment
        /// data, through the same Device value. The password must be exactly 16 bytes: null raises
        /// ArgumentNullException and any other length raises ArgumentException.
        /// </summary>
        public void ReadLock(NativeMethods.DeviceType deviceType, out int phi, out int sid, out int lid, out string conDeviceVersion, out string lockVersion, out string lockEquipment, byte[] pwd, out int lockFeatures, out int lockType)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            if (pwd.Length != 16)
            {
                throw new ArgumentException(nameof(pwd));
            }

            // Direct device types carry no lock node address or version, so both are zero.
            var device = new NativeMethods.Device
            {
                DeviceType = deviceType,
                WnAddress = 0,
                LockNodeVersion = 0,
                Reserved = 0
            };

            // The connected device is queried first; if that call fails, the method throws before
            // the lock itself is read.
            var result = NativeMethods.ReadConDevice(device, out conDeviceVersion);
            Logger.Log.Write(Verbosity.Trace, "conDeviceVersion=\"{0}\"", conDeviceVersion);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ReadConDevice", result, NativeMethods.GetErrorString(result));
            }

            result = NativeMethods.ReadLock(device, pwd, out phi, out sid, out lid, out lockVersion, out lockEquipment, out lockFeatures, out lockType);
            Logger.Log.Write(Verbosity.Trace, "phi={0}, sid={1}, lid={2}, lockVersion=\"{3}\", lockEquipment=\"{4}\", lockFeatures={5}, lockType={6}", phi, sid, lid, lockVersion, lockEquipment, lockFeatures, lockType);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ReadLock", result, NativeMethods.GetErrorString(result));
            }
        }

        /// <summary>
        /// Follows the same sequence as ReadLock, but the lock is read through ReadLockExt, which
        /// yields arrays of ids, versions and equipment plus versionCrs.
        /// </summary>
        public void ReadLockExt(NativeMethods.DeviceType deviceType, out int[] phis, out int[] sids, out int[] lids, out string conDeviceVersion, out string[] lockVersions, out string[] lockEquipments, byte[] pwd, out int lockFeatures, out string[] versionCrs, out int lockType)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            if (pwd.Length != 16)
            {
                throw new ArgumentException(nameof(pwd));
            }

            var device = new NativeMethods.Device
            {
                DeviceType = deviceType,
                WnAddress = 0,
                LockNodeVersion = 0,
                Reserved = 0
            };

            var result = NativeMethods.ReadConDevice(device, out conDeviceVersion);
            Logger.Log.Write(Verbosity.Trace, "conDeviceVersion=\"{0}\"", conDeviceVersion);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ReadConDevice", result, NativeMethods.GetErrorString(result));
            }

            result = NativeMethods.ReadLockExt(device, pwd, out phis, out sids, out lids, out lockVersions, out lockEquipments, out versionCrs, out lockFeatures, out lockType);
            // The versionCrs entries are traced one per line before the result is checked, and
            // without the verbosity test used elsewhere in this class.
            versionCrs.ForEach(x => Logger.Log.Write(Verbosity.Trace, "versionCrs={0}", x));
            Logger.Log.Write(Verbosity.Trace, "lockFeatures={0}", lockFeatures);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ReadLock", result, NativeMethods.GetErrorString(result));
            }
        }

        /// <summary>
        /// Reads a lock reached through a lock node. The node's version is read by its address
        /// first, then used with that address to build the Device for ReadLockExt. A zero address
        /// is rejected with ArgumentNullException before the password is checked.
        /// </summary>
        public void ReadLockNode(int wnAddress, out int[] phis, out int[] sids, out int[] lids, out string lockNodeVersionText, out int lockNodeVersion, out string[] lockVersions, out string[] lockEquipments, byte[] pwd, out int lockFeatures, out string[] versionCrs, out int lockType)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (wnAddress == 0)
            {
                throw new ArgumentNullException(nameof(wnAddress));
            }

            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            if (pwd.Length != 16)
            {
                throw new ArgumentException(nameof(pwd));
            }

            Logger.Log.Write(Verbosity.Trace, "wnAddress=0x{0:X4}", wnAddress);

            var result = NativeMethods.ReadLockNode(wnAddress, out lockNodeVersion);
            Logger.Log.Write(Verbosity.Trace, "lockNodeVersion=0x{0:X4}", lockNodeVersion);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ReadLockNode", result, NativeMethods.GetErrorString(result));
            }

            // Copies the node version read above into the Device, so the following lock read is
            // directed at this node address and version.
            var device = new NativeMethods.Device
            {
                DeviceType = NativeMethods.DeviceType.LockNode,
                WnAddress = wnAddress,
                LockNodeVersion = lockNodeVersion,
                Reserved = 0
            };

            // Splits the version into four bytes, highest first: 0x01020304 gives "SW=1.2 TM=3.4".
            // The masks are uint literals, so each expression is evaluated as long, and a negative
            // int still gives its top byte as 0 to 255; for example 0x81020304 gives SW=129.2.
            lockNodeVersionText = string.Format("SW={0}.{1} TM={2}.{3}", (lockNodeVersion & 0xFF000000) >> 24, (lockNodeVersion & 0x00FF0000) >> 16, (lockNodeVersion & 0x0000FF00) >> 8, lockNodeVersion & 0x000000FF);
            Logger.Log.Write(Verbosity.Trace, "lockNodeVersionText=\"{0}\"", lockNodeVersionText);

            result = NativeMethods.ReadLockExt(device, pwd, out phis, out sids, out lids, out lockVersions, out lockEquipments, out versionCrs, out lockFeatures, out lockType);
            Logger.Log.Write(Verbosity.Trace, "lockFeatures={0}", lockFeatures);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ReadLock", result, NativeMethods.GetErrorString(result));
            }
        }

        /// <summary>
        /// Programs one lock in up to three native calls. The first, ProgramLock, sends the card
        /// parameters and setups and can update cardBlock through ref. The whitelist follows, then
        /// door monitoring. A lock node needs a nonzero address and version, while other device
        /// types may pass zero for both. A failure throws at that step, and this method does not
        /// undo earlier calls that succeeded.
        /// </summary>
        public void ProgramLock(NativeMethods.DeviceType deviceType, int wnAddress, int lockNodeVersion, int phi, int sid, int lid, int cardTmplId, CardCfgParam[] cardCfgParams, NativeMethods.LockParam lockParam, CardCfgSetup[] cardCfgSetups, IEnumerable<byte[]> whiteList, byte[] pwd, NativeMethods.SDoorMonCfg? doorMonCfg, NativeMethods.SDoorMonCfgExt? doorMonCfgExt, ref byte[] cardBlock)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (deviceType == NativeMethods.DeviceType.LockNode && wnAddress == 0)
            {
                throw new ArgumentNullException(nameof(wnAddress));
            }

            if (deviceType == NativeMethods.DeviceType.LockNode && lockNodeVersion == 0)
            {
                throw new ArgumentNullException(nameof(lockNodeVersion));
            }

            if (cardCfgParams == null)
            {
                throw new ArgumentNullException(nameof(cardCfgParams));
            }

            if (whiteList == null)
            {
                throw new ArgumentNullException(nameof(whiteList));
            }

            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            if (pwd.Length != 16)
            {
                throw new ArgumentException(nameof(pwd));
            }

            Logger.Log.Write(Verbosity.Trace, "deviceType={0}, wnAddress=0x{1:X4}, phi={2}, sid={3}, lid={4}, cardTmplId={5}", deviceType, wnAddress, phi, sid, lid, cardTmplId);
            var device = new NativeMethods.Device
            {
                DeviceType = deviceType,
                WnAddress = wnAddress,
                LockNodeVersion = lockNodeVersion,
                Reserved = 0
            };

            // Convert CardCfgParam instances to CardParam2 instances.
            var cardParams = new List<NativeMethods.CardParam2>();
            // Only Name and Value are copied into CardParam2, and values appear in the trace as
            // "*".
            cardCfgParams.ForEach(x =>
            {
                cardParams.Add(new NativeMethods.CardParam2
                {
                    Name = x.Name,
                    Value = x.Value,
                });

                Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Value=\"{1}\"", x.Name, "*");
            });

            Logger.Log.Write(Verbosity.Trace, "lockParam.SidExt={0}, lockParam.ReturnTimeout={1}, lockParam.BasicCfg={2}", lockParam.SidExt, lockParam.ReturnTimeout, lockParam.BasicCfg);

            // Convert CardCfgSetup instances to LockSetup instances.
            var lockSetups = new List<NativeMethods.LockSetup>();
            // Offsets and lengths are cast to uint for the native struct; Id is only logged and is
            // not passed on.
            cardCfgSetups.ForEach(x =>
            {
                lockSetups.Add(new NativeMethods.LockSetup
                {
                    OffsetRemote = (uint)x.OffsetRemote,
                    LengthRemote = (uint)x.LengthRemote,
                    OffsetLocal = (uint)x.OffsetLocal,
                    LengthLocal = (uint)x.LengthLocal,
                });

                Logger.Log.Write(Verbosity.Trace, "Id={0}, OffsetRemote={1}, LengthRemote={2}, OffsetLocal={3}, LengthLocal={4}", x.Id, x.OffsetRemote, x.LengthRemote, x.OffsetLocal, x.LengthLocal);
            });

            // Program the lock.
            var result = NativeMethods.ProgramLock(device, phi, sid, lid, cardTmplId, cardParams.ToArray(), pwd, lockParam, lockSetups.ToArray(), ref cardBlock);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ProgramLock", result, NativeMethods.GetErrorString(result));
            }

            // Convert the whitelist.
            var wlc = new List<NativeMethods.WhiteListCard>();
            // Each whitelist entry is a raw UID byte array, logged in hex; an empty sequence still
            // makes the whitelist call, with an empty array.
            whiteList.ForEach(x =>
            {
                wlc.Add(new NativeMethods.WhiteListCard { Uid = x });
                Logger.Log.Write(Verbosity.Trace, "WhiteListCard=(Uid={0})", Utilities.ConvertToHexString(x));
            });

            // Program the whitelist.
            result = NativeMethods.ProgramLockWhiteListCards(device, phi, pwd, wlc.ToArray());
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ProgramLockWhiteListCards", result, NativeMethods.GetErrorString(result));
            }

            // Program the door monitoring configuration ...
            if (doorMonCfg != null && doorMonCfgExt != null)
            {
                // This block is logged only when the verbosity equals Trace exactly, unlike the >=
                // Trace tests elsewhere.
                if (Logger.Log.Verbosity == Verbosity.Trace)
                {
                    var sb = new System.Text.StringBuilder();

                    // Log the values of "SDoorMonCfg".
                    sb.AppendFormat("SDoorMonCfg=(ScanCycleMS={0}, ", doorMonCfg.Value.ScanCycleMS);
                    sb.AppendFormat("DoorOpenAlarmS={0}, ", doorMonCfg.Value.DoorOpenAlarmS);
                    sb.AppendFormat("MaxBoltPos={0}, ", doorMonCfg.Value.MaxBoltPos);
                    sb.AppendFormat("SecureBoltPos={0}, ", doorMonCfg.Value.SecureBoltPos);
                    sb.AppendFormat("IsRightDoorHinge={0}, ", doorMonCfg.Value.IsRightDoorHinge);
                    sb.AppendFormat("IsOnDoorOpenEventLog={0}, ", doorMonCfg.Value.IsOnDoorOpenEventLog);
                    sb.AppendFormat("IsOnDoorOpenEventWN={0}, ", doorMonCfg.Value.IsOnDoorOpenEventWN);
                    sb.AppendFormat("IsOnBoltEventLog={0}, ", doorMonCfg.Value.IsOnBoltEventLog);
                    sb.AppendFormat("IsOnBoltEventWN={0}, ", doorMonCfg.Value.IsOnBoltEventWN);
                    sb.AppendFormat("IsOnAlarm={0}, ", doorMonCfg.Value.IsOnAlarm);
                    sb.AppendFormat("DmEventQueueingDisabled={0}, ", doorMonCfg.Value.DmEventQueueingDisabled);
                    sb.AppendFormat("AccessEventQueueingEnabled={0}), ", doorMonCfg.Value.AccessEventQueueingEnabled);

                    // Log the values of "SDoorMonCfgExt".
                    sb.AppendFormat("SDoorMonCfgExt=(ScandFireMode={0}, ", doorMonCfgExt.Value.ScandFireMode);
                    sb.AppendFormat("OnDoorHandleLog={0}, ", doorMonCfgExt.Value.OnDoorHandleLog);
                    sb.AppendFormat("OnDoorHandleWN={0}, ", doorMonCfgExt.Value.OnDoorHandleWN);
                    sb.AppendFormat("DoorOpenSensInv={0}, ", doorMonCfgExt.Value.DoorOpenSensInv);
                    sb.AppendFormat("BoltSensInv={0}, ", doorMonCfgExt.Value.BoltSensInv);
                    sb.AppendFormat("ExternalSensorType={0})", doorMonCfgExt.Value.ExternalSensorType);
                    Logger.Log.Write(Verbosity.Trace, sb.ToString());
                }

                result = NativeMethods.IKLockProgDoorMon(device, phi, pwd, doorMonCfg.Value, doorMonCfgExt.Value);
                if (result != 0)
                {
                    throw new NativeMethods.Win32Exception("IKLockProgDoorMon", result, NativeMethods.GetErrorString(result));
                }
            }
        }

        /// <summary>
        /// Overload for addressed devices: wnAddress and lockNodeVersion must both be nonzero
        /// whatever deviceType is, and they go to the native reset together with phi and the
        /// 16-byte password.
        /// </summary>
        public void ResetLock(NativeMethods.DeviceType deviceType, int wnAddress, int lockNodeVersion, int phi, byte[] pwd)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (wnAddress == 0)
            {
                throw new ArgumentNullException(nameof(wnAddress));
            }

            if (lockNodeVersion == 0)
            {
                throw new ArgumentNullException(nameof(lockNodeVersion));
            }

            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            if (pwd.Length != 16)
            {
                throw new ArgumentException(nameof(pwd));
            }

            Logger.Log.Write(Verbosity.Trace, "deviceType={0}, wnAddress=0x{1:X4}, phi={2}", deviceType, wnAddress, phi);
            var result = NativeMethods.ResetLock(new NativeMethods.Device
            {
                DeviceType = deviceType,
                WnAddress = wnAddress,
                LockNodeVersion = lockNodeVersion,
                Reserved = 0
            }, phi, pwd);

            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ResetLock", result, NativeMethods.GetErrorString(result));
            }
        }

        /// <summary>
        /// Overload for directly connected devices: address and node version are fixed at zero, so
        /// this overload cannot address a lock node.
        /// </summary>
        public void ResetLock(NativeMethods.DeviceType deviceType, int phi, byte[] pwd)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            if (pwd.Length != 16)
            {
                throw new ArgumentException(nameof(pwd));
            }

            Logger.Log.Write(Verbosity.Trace, "phi={0}", phi);
            var result = NativeMethods.ResetLock(new NativeMethods.Device
            {
                DeviceType = deviceType,
                WnAddress = 0,
                LockNodeVersion = 0,
                Reserved = 0
            }, phi, pwd);

            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("ResetLock", result, NativeMethods.GetErrorString(result));
            }
        }

        /// <summary>
        /// Checks one setup, selected by setupIndex, against the template and card parameters, and
        /// returns the native result instead of throwing. The caller supplies errCodes, and every
        /// one of its entries is traced after the call.
        /// </summary>
        internal int VerifyLockSetup(int cardTmplId, int setupIndex, NativeMethods.LockSetup[] lockSetups, NativeMethods.CardParam2[] cardParams, int[] errCodes)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (lockSetups == null)
            {
                throw new ArgumentNullException(nameof(lockSetups));
            }

            if (cardParams == null)
            {
                throw new ArgumentNullException(nameof(cardParams));
            }

            if (errCodes == null)
            {
                throw new ArgumentNullException(nameof(errCodes));
            }

            Logger.Log.Write(Verbosity.Trace, "cardTmplId={0}, setupIndex={1}", cardTmplId, setupIndex);
            var result = NativeMethods.VerifyLockSetup(cardTmplId, setupIndex, lockSetups, cardParams, errCodes);

            Logger.Log.Write(Verbosity.Trace, "Result={0}", result);
            if (Logger.Log.Verbosity >= Verbosity.Trace)
            {
                for (var i = 0; i < errCodes.Length; i++)
                {
                    Logger.Log.Write(Verbosity.Trace, "ErrorCode[{0}]={1}", i, errCodes[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads access records starting at startId and maps each native SAccessItem to a
        /// LockAccess, copying all six fields; UtcPc is copied but not traced. Returns null, not an
        /// empty array, when the native call yields no array.
        /// </summary>
        public LockAccess[] ReadAccessList(NativeMethods.Device device, int phi, byte[] pwd, int startId)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }
            
            if (pwd.Length != 16)
            {
                throw new ArgumentException(nameof(pwd));
            }

            Logger.Log.Write(Verbosity.Trace, "Phi={0}, StartId={1}", phi, startId);
            NativeMethods.SAccessItem[] accessItems = null;
            var result = NativeMethods.IKLockReadAccessList(device, phi, pwd, startId, out accessItems);
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("IKLockReadAccessList", result, NativeMethods.GetErrorString(result));
            }

            if (accessItems != null)
            {
                var lockAccessItems = new List<LockAccess>();

                for (var i = 0; i < accessItems.Length; i++)
                {
                    var item = accessItems[i];
                    lockAccessItems.Add(new LockAccess
                    {
                        Id = item.Id,
                        SetupNo = item.SetupNo,
                        UtcPc = item.UtcPc,
                        UtcLock = item.UtcLock,
                        UtcEntry = item.UtcEntry,
                        LocalData = item.LocalData
                    });

                    Logger.Log.Write(Verbosity.Trace, "LockAccess={{Id={0}, SetupNo={1}, UtcLock={2}, UtcEntry={3}, LocalData={4}}}", Utilities.ConvertToHexString(item.Id), item.SetupNo, item.UtcLock, item.UtcEntry, Utilities.ConvertToHexString(item.LocalData));
                }

                return lockAccessItems.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Turns a text password into key bytes through the native library; a null or empty
        /// password raises ArgumentNullException before the call, and neither the password nor the
        /// key is written to the log.
        /// </summary>
        internal byte[] CreateKey(string pwd)
        {
            CertificateValidator.Validate("SVIKProgLockLib.dll");
            if (string.IsNullOrEmpty(pwd))
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            Logger.Log.Write(Verbosity.Trace, "pwd=\"*\"");
            var result = NativeMethods.CreateKey(pwd, out var key);
            Logger.Log.Write(Verbosity.Trace, "key=*");
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("CreateKey", result, NativeMethods.GetErrorString(result));
            }

            return key;
        }
        #endregion

        #region New API
        /// <summary>
        /// Keyed by a CardName2 value instead of a template id; otherwise it follows the same
        /// fetch, trace, check and throw order as GetCardTypeParams, except that it does not log
        /// its input.
        /// </summary>
        public NativeMethods.CardParam[] GetCardTypeParams2(NativeMethods.CardName2 cardName)
        {
            CertificateValidator.Validate("SVBaltechLib.dll");
            var result = NativeMethods.GetCardTypeParams2(cardName, out var cardParams);

            // Log the CardParam items retrieved.
            if (Logger.Log.Verbosity >= Verbosity.Trace)
            {
                cardParams.ForEach(x => Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Value=\"{1}\", Flags={2}, Type={3}", x.Name, "*", x.Flags, x.Type));
            }

            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("GetCardTypeParams2", result, NativeMethods.GetErrorString(result));
            }

            return cardParams;
        }

        /// <summary>
        /// Like VerifyCardTypeParam, this returns the raw result code rather than throwing.
        /// </summary>
        public int VerifyCardTypeParam2(NativeMethods.CardName2 cardName, NativeMethods.CardParam cardParam)
        {
            CertificateValidator.Validate("SVBaltechLib.dll");
            var result = NativeMethods.VerifyCardTypeParam2(cardName, cardParam);
            Logger.Log.Write(Verbosity.Trace, "Name=\"{0}\", Value=\"{1}\", Flags={2}, Type={3}, Result={4}", cardParam.Name, "*", cardParam.Flags, cardParam.Type, result);
            return result;
        }

        public string[] GetCardTypeParamValues2(NativeMethods.CardName2 cardName, string cardParamName)
        {
            CertificateValidator.Validate("SVBaltechLib.dll");
            Logger.Log.Write(Verbosity.Trace, "cardName=\"{0}\", cardParamName=\"{1}\"", cardName, cardParamName);
            var result = NativeMethods.GetCardTypeParamValues2(cardName, cardParamName, out var values);

            // Log the items retrieved.
            if (Logger.Log.Verbosity >= Verbosity.Trace)
            {
                values.ForEach(x => Logger.Log.Write(Verbosity.Trace, "Value=\"*\""));
            }

            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("GetCardTypeParamValues2", result, NativeMethods.GetErrorString(result));
            }

            return values;
        }

        /// <summary>
        /// Same as CreateKey, except that the certificate check names SVOFProgLockLib.dll and the
        /// native call is CreateKey2.
        /// </summary>
        internal byte[] CreateKey2(string pwd)
        {
            CertificateValidator.Validate("SVOFProgLockLib.dll");
            if (string.IsNullOrEmpty(pwd))
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            Logger.Log.Write(Verbosity.Trace, "pwd=\"*\"");
            var result = NativeMethods.CreateKey2(pwd, out var key);
            Logger.Log.Write(Verbosity.Trace, "key=*");
            if (result != 0)
            {
                throw new NativeMethods.Win32Exception("CreateKey2", result, NativeMethods.GetErrorString(result));
            }

            return key;
        }
        #endregion
    }
    #endregion
}
