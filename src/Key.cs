/*
 * Manages a licence key bound to one machine for one product. It talks to a key server by building
 * a URL with a query string, handing it to KeyValues and reading labels back from the reply. It
 * keeps the key and its bookkeeping values as named values in a per-product registry subkey under
 * HKEY_LOCAL_MACHINE, and it decodes and validates the stored key packet. All state is in static
 * fields, so every Key instance and every iKey wrapper shares one key, one last error and one
 * error code. init must run first, because the product name and wanted version name the registry
 * subkey that every local read and write opens. Activate installs a key, KeyCheck revalidates it
 * on each run and contacts the server when needed, and Deactivate releases it; each server reply
 * passes through server_decode.
 */
using System;
using System.Net;
using System.Web;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace BRIROVEL
{
    /// <summary>
    /// Instance wrappers prefixed with an underscore implement iKey and forward to the static
    /// members below. Because the state is static, two Key objects see the same key and error.
    /// </summary>
    public class Key : iKey {
        public Key() { // Constructor
        }

        /// <summary>
        /// Sent to the server as the KeyVersion parameter in baseQuerry. It uses the same (major
        /// &lt;&lt; 8) | minor packing as cvtVersion, so 0x0100 formats as "1.0".
        /// </summary>
        private const ushort MyKeyVersion = 0x0100;       // 1.0

        // Public Entry Points and iKey interface
        public void _init(string ServerURL, string ProductName, string KeyServerProductCode, string PVersion, bool xdebug) 
        {
            // Only _LastError is reset here and _ErrorCode is left as it was. cvtVersion inside
            // init throws on a malformed PVersion, and in that case _setup stays false.
            _LastError = null;
            init(ServerURL, ProductName, KeyServerProductCode, PVersion,xdebug);
        }
        public string _getMac() {
            return getMACAddress();
        }
        /// <summary>
        /// Unlike the guarded wrappers below, this does not check _setup. Without init, baseQuerry
        /// sends null product fields and getLocalInt opens a subkey named from a null product name.
        /// </summary>
        public string _getRegoID(string email, string name, string phone, string address) {
            return server_rego(email, name, phone, address);
        }
        public ErrorCode _sendMessage(string msg, string email) {
            return sendMessage(msg, email);
        }
        public ErrorCode _Activate(string RegoID, string Email, string ManualKey) {
            // Activate, Deactivate and KeyCheck need the product name and version that init
            // stores, so they refuse to run until init has set _setup.
            if (!_setup) {
                _LastError = "Init function has not been called";
                _ErrorCode = ErrorCode.SERVER_INIT_ERROR;
                return _ErrorCode;
            }
            _LastError = null;
            return Activate(RegoID,Email,ManualKey);
        }
        public ErrorCode _Deactivate() {
            if (!_setup) {
                _LastError = "Init function has not been called";
                _ErrorCode = ErrorCode.SERVER_INIT_ERROR;
                return _ErrorCode;
            }
            _LastError = null;
            return Deactivate();
        }
        public ErrorCode _KeyCheck(string toServer) {
            if (!_setup) {
                _LastError = "Init function has not been called";
                _ErrorCode = ErrorCode.SERVER_INIT_ERROR;
                return _ErrorCode;
            }
            _LastError = null;
            return KeyCheck(toServer);
        }
        /// <summary>
        /// Returns null when the last operation ended with NO_ERROR, even if an error text is still
        /// held.
        /// </summary>
        public string _GetLastError() {
            return LastError;
        }
        public string _GetKeyVersion() {
            return KeyVersion;
        }
        public string _GetEmail() {
            return Email;
        }
        public string _GetProductID() {
            return ProductID;
        }
        public string _GetProductVersion() {
            return ProductVersion;
        }
        public iKeyDate _GetCreated() {
            return Created;
        }
        public KeyType _GetMode() {
            return Mode;
        }
        public ModuleFlag _GetActiveModules() {
            return ActiveModules;
        }
        public bool _isTempKey() {
            return isTempKey;
        }
        public int _tempDaysLeft() {
            return tempDaysLeft;
        }
        public int _serverCheckLeft() {
            return serverCheckLeft;
        }
        public iKeyDate _LastCheck() {
            return LastCheck;
        }
        public iKeyDate _LastServerCheck() {
            return LastServerCheck;
        }
        public int _RunXTimes() {
            return RunXTimes;
        }
        public string _GetfromServer() {
            return fromServer;
        }
        public bool _saveLocal(string xlabel, string xvalue, bool overWrite) {
            return saveLocal(xlabel, xvalue, overWrite);
        }
        public bool _saveLocal(string xlabel, int xvalue, bool overWrite) {
            return saveLocal(xlabel, xvalue, overWrite);
        }
        public string _getLocal(string label) {
            return getLocal(label);
        }
        public int _getLocalInt(string label) {
            return getLocalInt(label);
        }
        public bool _deleteLocal(string xlabel) {
            return deleteLocal(xlabel);
        }
        public string[] _getLocal() {
            return getLocal();
        }

        /// <summary>
        /// A null ServerURL keeps the compiled-in default. For example, PVersion "2.3" is packed by
        /// cvtVersion into 0x0203, and this value picks the registry subkey "&lt;product&gt;-v2.3".
        /// </summary>
        private static void init(string ServerURL, string ProductName, string KeyServerProductCode, string PVersion, bool xdebug) {
            if (ServerURL != null) _ServerURL = ServerURL;
            _ProductName = ProductName;
            _KeyServerProductCode = KeyServerProductCode;
            _WantedProductVersion = cvtVersion(PVersion);
            _setup = true;
        }

        /// <summary>
        /// Resets every field decoded from a key packet. _ModuleFlag becomes all ones and _KeyFlag
        /// becomes VERSION_MATCH, so ActiveModules reports every bit set while no key is loaded.
        /// _RegoID is not touched here.
        /// </summary>
        private static void clear() {
            _KeyType = KeyType.NO_KEY;
            _ProductCode = null;
            _IDNum = 0;
            _Version = 0;
            _Created = 0;
            _TypeFlag = 0;
            _KeyFlag = KeyFlag.VERSION_MATCH;
            _ModuleFlag = 0xffffffff;
            _CheckFlag = 0;
            _VersionFlag = 0;
            _KeyDataRes1 = 0;
            _KeyDataRes2 = 0;
            _MACName = null;
            _Email = null;
            _CRCTotal = 0;
            _ServerData = null;
        }
        /// <summary>
        /// Run before an operation, so a code left by an earlier call is not mistaken for a fresh
        /// failure. server_activate relies on this when it checks _ErrorCode after server_decode.
        /// </summary>
        private static void clearError() {
            _LastError = null;
            _ErrorCode = ErrorCode.NO_ERROR;
        }

		/// <summary>
		/// Installs a key. A non-empty ManualKey is stored and validated locally with no server
		/// contact; otherwise the server is asked to issue one. Either way, an existing stored key
		/// blocks activation until Deactivate removes it.
		/// </summary>
		public static ErrorCode Activate(string RegoID, string Email, string ManualKey) {
            clear(); clearError();
            string MyKey = getLocal("Key");
            if ((MyKey != null) && (MyKey.Length > 0)) {
                _LastError = "Key Already Installed - You need to deactivate current key first.";
                _ErrorCode = ErrorCode.KEY_ALREADY_INSTALLED;
                return _ErrorCode;
            }
            _RegoID = RegoID;
            _Email = Email;
            // The values are written first because loadRegistry reads RegoID, Email and Key back
            // from the registry rather than taking them as arguments.
            if ((ManualKey != null) && (ManualKey.Length > 0)) {
                saveLocal("RegoID", _RegoID,true);
                saveLocal("Email", _Email,true);
                saveLocal("Key", ManualKey,true);
                // When validation fails, only Key is removed. RegoID and Email stay stored, and
                // the code that loadRegistry set is returned.
                if (!loadRegistry()) {
                    deleteLocal("Key");
                    return _ErrorCode;
                }
                setRegistry();
                _ErrorCode = ErrorCode.NO_ERROR;
                return _ErrorCode;
            }
            else {
                return server_activate(RegoID, Email);
            }
		}

		/// <summary>
		/// Needs a stored key and a reply from the server that carries an "ok" label. Any failure,
		/// including a server error, is returned as NO_KEY_LOCATED, while the specific reason stays
		/// in _LastError and _ErrorCode.
		/// </summary>
		public static ErrorCode Deactivate() {
            string MyKey = getLocal("Key");
            if((MyKey != null) && (MyKey.Length > 0)) {
                string ok = server_deactivate();
                // Local values are removed only after the server accepted the release, so a failed
                // connection leaves the key installed.
                if (ok != null) {
                    clearRegistry();
                    return ErrorCode.NO_ERROR;
                }
            }
            return ErrorCode.NO_KEY_LOCATED;
		}

		/// <summary>
		/// Validates the stored key and updates the run bookkeeping. It decides whether a server
		/// check is needed: when the key fails to load, on the first dated run, when a caller
		/// message is given, or when serverCheckLeft reaches 0. The stored "serverfailed" flag
		/// makes a run that follows a connection failure skip the local bookkeeping once and then
		/// clears itself.
		/// </summary>
		public static ErrorCode KeyCheck(string toServer) {
            bool doServer = false;
            // An empty message is treated as no message, so it neither forces a server check nor
            // gets sent.
            if ((toServer != null) && (toServer.Length <= 0)) toServer = null;
            clear();
            clearError();
            // On failure, loadRegistry leaves the reason in _ErrorCode. That code chooses between
            // giving up at once and reporting to the server before a check.
            if (!loadRegistry()) {
                // this means we must validate on the server
                doServer = true;
                // if registry checks are up the spout then pass onto the server
                if (getLocalInt("serverfailed") == 0) {
                    // With no key stored, a server check can still install one, provided the
                    // machine already holds a RegoID and an Email from an earlier registration.
                    if (_ErrorCode  == ErrorCode.NO_KEY_LOCATED) {
                        // server issue ... continue but flag ..
                        if ((getLocal("RegoID") == null) || (getLocal("Email") == null)) {
                            return _ErrorCode;
                        }
                    } else {
                        // The local failure is reported to the server first. If even that report
                        // cannot connect, the flag is set and the connection error is returned in
                        // place of the load error.
                        server_error(_ErrorCode, _LastError);
                        if (_ErrorCode == ErrorCode.SERVER_CONNECTION_ISSUE) {
                            saveLocal("serverfailed",1,true);
                            return _ErrorCode;
                        }
                    }
                } else {
                    // The flag from a previous failed connection is cleared, so the next call
                    // tries the full path again.
                    deleteLocal("serverfailed");
                    return _ErrorCode;
                }

            } else {
                // Count is raised on each validated run and is later used by serverCheckLeft. Time
                // holds the date of the last local check, and 0 means no date has been stored yet.
                // After these updates, a non-null toServer or serverCheckLeft == 0 forces a server
                // check.
                if (getLocalInt("serverfailed") == 0) {
                    int runcount = getLocalInt("Count");
                    uint timeC = (uint)getLocalInt("Time");
                    runcount++;
                    if (!saveLocal("Count", runcount, true)) {
                        _LastError = "Update Count Failed";
                        _ErrorCode = ErrorCode.UPDATE_COUNT_FAILED;
                        server_error(_ErrorCode, _LastError);
                        return _ErrorCode;
                    }
                    if (timeC > 0) {
                        try {
                            KeyDate Check = new KeyDate(timeC);
                            // A stored check date that KeyDate reports as negative days from today
                            // is rejected. Any exception from building or comparing the date is
                            // caught below as an invalid machine date.
                            if (Check.DaysSinceToday < 0) {
                                _LastError = "Update Date Failed";
                                _ErrorCode = ErrorCode.UPDATE_DATE_FAILED;
                                server_error(_ErrorCode, _LastError);
                                return _ErrorCode;
                            }
                            KeyDate Today = KeyDate.Now;
                            if (!saveLocal("Time", (int)Today.xvalue, true)) {
                                _LastError = "Failed to save Date";
                                _ErrorCode = ErrorCode.UPDATE_DATE_FAILED;
                                server_error(_ErrorCode, _LastError);
                                return _ErrorCode;
                            }
                        }
                        catch {
                            _LastError = "Invalid Time/Date on Machine";
                            _ErrorCode = ErrorCode.UPDATE_DATE_FAILED;
                            server_error(_ErrorCode, _LastError);
                            return _ErrorCode;
                        }
                    } else {
                        // The first run with no stored date always goes to the server, so STime
                        // gets a value.
                        doServer = true;
                        KeyDate Today = KeyDate.Now;
                        if (!saveLocal("Time", (int)Today.xvalue, true)) {
                            _LastError = "Failed to save Date";
                            _ErrorCode = ErrorCode.UPDATE_DATE_FAILED;
                            server_error(_ErrorCode, _LastError);
                            return _ErrorCode;
                        }
                    }

                    // Need to do a server check ...
                    if ((toServer != null) || (serverCheckLeft == 0)) doServer = true;
                } else {
                    // After a failed connection, this run passes on the local key alone and clears
                    // the flag without touching Count or Time.
                    deleteLocal("serverfailed");
                }
            }
            // server_check can run a full server_decode, which may replace, unregister or disable
            // the key before the disable test below.
            if (doServer) {
                string ok = server_check(toServer);
                if (ok == null) {
                    // Server Error ... see if we go with ...
                    clear();
                    // The decoded key fields have just been cleared, so a failed server check
                    // leaves no key data loaded for the getters. Only a connection failure sets
                    // the flag; a server-reported error does not.
                    if (_ErrorCode == ErrorCode.SERVER_CONNECTION_ISSUE) {
                        saveLocal("serverfailed", 1, true);
                    }
                    return _ErrorCode;
                }
                // STime feeds LastServerCheck and the day-based countdown in serverCheckLeft. A
                // failure to save it is reported but does not fail the check.
                KeyDate Today = KeyDate.Now;
                if (!saveLocal("STime",(int)Today.xvalue,true)) {
                    // Can't Save Date .. System has failed? ..
                    server_error(ErrorCode.UPDATE_DATE_FAILED, "Failed to save STime Date");
                }
            }
            // The disable value is set or cleared only through server_decode. It overrides an
            // otherwise valid key here, and in Mode as well.
            if (getLocalInt("disable") > 0) {
                _LastError = "Key has been disable";
                _ErrorCode = ErrorCode.DISABLED_KEY;
                return _ErrorCode;
            }
            _LastError = null; _ErrorCode = ErrorCode.NO_ERROR;
            return _ErrorCode;
		}

        /// <summary>
        /// A failure with no text yields "Unknown: " followed by the enum name, so a caller always
        /// gets some text whenever _ErrorCode is not NO_ERROR.
        /// </summary>
        public static string LastError {
            get {
                if (_ErrorCode != ErrorCode.NO_ERROR) {
                    if (_LastError == null) return "Unknown: " + _ErrorCode;
                    return _LastError;
                }
                return null;
            }
        }

        /// <summary>
        /// _Version is decoded from the key packet. Before any key is loaded it is 0, which formats
        /// as "v0.0".
        /// </summary>
        public static string KeyVersion {
            get {
                return "v" + cvtVersion(_Version);
            }
        }
        public static string Email {
            get {
                return _Email;
            }
        }
        /// <summary>
        /// The ID is padded to five digits, so product code "ABC" with ID 42 gives "ABC00042".
        /// loadRegistry compares the RegoID against the unpadded form "ABC42".
        /// </summary>
        public static string ProductID {
            get {
                return _ProductCode + _IDNum.ToString("D5");
            }
        }
        public static string ProductVersion {
            get {
                return "v" + cvtVersion(_Version);
            }
        }
        /// <summary>
        /// For example, 0x0203 gives major 2 and minor 3, which formats as "2.3".
        /// </summary>
        private static string cvtVersion(ushort version) {
            // Convert ((major << 8) + minor) to 'version'
            ushort major = (ushort)((version & 0xff00) >> 8);
            ushort minor = (ushort)(version & 0x00ff);
            return major + "." + minor;
        }
        /// <summary>
        /// Only digits and dots are allowed, and anything else throws. A string with no dot is a
        /// major version alone, so "2" gives 0x0200. A minor above 255 spills into the major byte
        /// through the OR. An empty string, or two dots, makes Convert.ToInt32 throw.
        /// </summary>
        private static ushort cvtVersion(string version) {
            // Convert 'major.minor' to ((major << 8) + minor)
            ushort major = 0;
            ushort minor = 0;
            // verify digits and one '.'
            for (int i = 0; i < version.Length; i++) {
                if (version[i] != '.') {
                    if ((version[i] < '0') || (version[i] > '9')) throw new Exception("Sorry Version format Must be 'major.minor'");
                }
            }
            // Everything after the first dot is read as the minor, so "1.5" gives (1 << 8) | 5 =
            // 0x0105.
            int loc = version.IndexOf('.');
            if (loc > -1) {
                major = (ushort)Convert.ToInt32(version.Substring(0, loc));
                minor = (ushort)Convert.ToInt32(version.Substring(loc + 1));
            } else {
                major = (ushort)Convert.ToInt32(version);
            }
            return (ushort)((major << 8) | minor);
        }
        /// <summary>
        /// _Created is the 16-bit value from the packet, widened for KeyDate.
        /// </summary>
        public static KeyDate Created {
            get {
                return new KeyDate((uint)_Created);
            }
        }
        /// <summary>
        /// Only the mode bits of the key type are returned, unless the disable flag is set, in
        /// which case DISABLED_KEY wins.
        /// </summary>
        public static KeyType Mode {
            get {
                if (getLocalInt("disable") > 0) return KeyType.DISABLED_KEY;
                return _KeyType & KeyType.MODE_AMASK;
            }
        }
        public static ModuleFlag ActiveModules {
            get {
                return (ModuleFlag)_ModuleFlag;
            }
        }
        /// <summary>
        /// A key counts as temporary when its mode bits are either MODE_TEMP_COUNT or
        /// MODE_TEMP_TIME.
        /// </summary>
        public static bool isTempKey {
            get {
                KeyType mask = _KeyType & KeyType.MODE_AMASK;
                if ((mask == KeyType.MODE_TEMP_COUNT) || (mask == KeyType.MODE_TEMP_TIME)) return true;
                return false;
            }
        }
        public static int tempDaysLeft {
            get {
                KeyType mask = _KeyType & KeyType.MODE_AMASK;
                if ((mask == KeyType.MODE_TEMP_COUNT) || (mask == KeyType.MODE_TEMP_TIME)) {
                    // Bits 4 to 15 of the key flag hold the count. For example, a flag of 0x01E5
                    // gives (0x01E5 & 0xFFF0) >> 4 = 0x1E = 30. Non-temporary keys return -1.
                    int left = ((int)_KeyFlag & (int)0xFFF0) >> 4;
                    return left;
                }
                return -1;
            }
        }
        /// <summary>
        /// _CheckFlag is the interval decoded from the key, and the check bits of the key type
        /// choose how it is measured. KeyCheck forces a server check when this returns 0, while -1
        /// means never.
        /// </summary>
        public static int serverCheckLeft {
            get {
                int val = _CheckFlag;
                switch (_KeyType & KeyType.CHECK_AMASK) {
                    case KeyType.CHECK_COUNT:
                        // Counts runs until the next multiple of the interval. With an interval of
                        // 10 and Count 23, 23 % 10 = 3, so 7 runs are left; at Count 30 it returns
                        // 0. An interval of 0 makes the modulo throw DivideByZeroException.
                        int left = RunXTimes % val;
                        if (left > 0) return val - left;
                        return 0;
                    case KeyType.CHECK_AMASK:
                        // Counts days from the last successful server check. An interval of 30
                        // with 12 days elapsed leaves 18, and results below zero are clamped to 0.
                        KeyDate lastServerTime = LastServerCheck;
                        val = (int)val - lastServerTime.DaysSinceToday;
                        if (val < 0) val = 0;
                        return val;
                    case KeyType.NO_KEY:    return 0;
                    case KeyType.CHECK_NEVER: return -1;
                }
                return 0;
            }
        }
        /// <summary>
        /// Reads the stored Time value, which is 0 when KeyCheck has never stored one.
        /// </summary>
        public static KeyDate LastCheck {
            get {
                uint timeC = (uint)Key.getLocalInt("Time");
                return new KeyDate(timeC);
            }
        }
        public static KeyDate LastServerCheck {
            get {
                uint timeS = (uint)Key.getLocalInt("STime");
                return new KeyDate(timeS);
            }
        }
        /// <summary>
        /// The run count kept by KeyCheck, or 0 when none is stored.
        /// </summary>
        public static int RunXTimes {
            get {
                return Key.getLocalInt("Count");
            }
        }
        /// <summary>
        /// When init has not run, a KeyCheck(null) is attempted before _ServerData is returned.
        /// </summary>
        public static string fromServer {
            get {
                if (!_setup) {
                    KeyCheck(null);
                }
                return _ServerData;
            }
        }

        /// <summary>
        /// Returns false only when the value already exists and overWrite is false. The string
        /// overload stores a registry string, and the int overload stores a value that getLocalInt
        /// reads back as Int32.
        /// </summary>
        public static bool saveLocal(string xlabel, string xvalue, bool overWrite) {
            RegistryKey where = getBaseReg();
            object currKey = where.GetValue(xlabel);
            if ((currKey == null) || overWrite) {
                where.SetValue(xlabel, xvalue);
                return true;
            }
            return false;
        }
        public static bool saveLocal(string xlabel, int xvalue, bool overWrite) {
            RegistryKey where = getBaseReg();
            object currKey = where.GetValue(xlabel);
            if ((currKey == null) || overWrite) {
                where.SetValue(xlabel, xvalue);
                return true;
            }
            return false;
        }
        /// <summary>
        /// A value stored with another registry type, such as an int written by the other
        /// saveLocal, reads as null here. A missing value also reads as null.
        /// </summary>
        public static string getLocal(string label) {
            RegistryKey where = getBaseReg();
            object key = where.GetValue(label);
            string ret = null;
            if ((key != null) && (key.GetType().ToString() == "System.String")) {
                ret = (string)key;
            }
            where.Close();
            return ret;
        }
        /// <summary>
        /// A missing value or a value that is not an Int32 gives 0. KeyCheck relies on this,
        /// treating an absent "serverfailed" or "disable" as off.
        /// </summary>
        public static int getLocalInt(string label) {
            RegistryKey where = getBaseReg();
            object key = where.GetValue(label);
            int ret = 0;
            if ((key != null) && (key.GetType().ToString() == "System.Int32")) {
                ret = (int)key;
            }
            where.Close();
            return ret;
        }
        /// <summary>
        /// Always returns true. Deleting a value that is not there throws, and that exception is
        /// swallowed.
        /// </summary>
        public static bool deleteLocal(string label) {
            RegistryKey where = getBaseReg();
            try {
                where.DeleteValue(label);
            }
            catch { 
            }
            return true;
        }

        /// <summary>
        /// Bookkeeping names that getLocal() hides from callers. Names not in this list, such as
        /// STime, are still listed.
        /// </summary>
        private static string[] PrivateVars = {"RegoID", "Email", "Time", "Key", "Count", "kCount", "Machine", "disable", "serverfailed" };
        /// <summary>
        /// Returns the names of values the caller may have stored through saveLocal. The first pass
        /// counts the names that are not private, so the result array can be sized exactly; the
        /// second pass fills it in registry order.
        /// </summary>
        public static string[] getLocal() {
            RegistryKey where = getBaseReg();
            string[] names = where.GetValueNames();
            string[] ret = null;
            int cnt = 0; 
            foreach (string n in names) {
                cnt++;
                for (int i = 0; i < PrivateVars.Length; i++) {
                    if (n == PrivateVars[i]) {
                        cnt--;
                        break;
                    }
                }
            }
            ret = new string[cnt];
            cnt = 0; 
            foreach (string n in names) {
                int i;
                for (i = 0; i < PrivateVars.Length; i++) {
                    if (n == PrivateVars[i]) break;
                }
                if (i >= PrivateVars.Length) {
                    ret[cnt] = n;
                    cnt++;
                }
            }
            where.Close();
            return ret;
        }



        /// <summary>
        /// debug is handed to every KeyValues request. _ServerURL is replaced by init whenever a
        /// non-null URL is given.
        /// </summary>
        private static bool debug = false;
        private static string _ServerURL = "http://127.0.0.1/scripts/keyserver.exe";
        private static bool _setup = false;
        private static string _ProductName = null;
        private static string _KeyServerProductCode = null;
        private static ushort _WantedProductVersion = 0;
        /// <summary>
        /// These three are evaluated once, when the class is first used, and they are sent with
        /// requests. _WantedMAC is also compared against the machine name decoded from each key
        /// packet.
        /// </summary>
        private static string _WantedComputerName = Dns.GetHostName();
        private static string _WantedMAC = getMACAddress();
        private static IPAddress[] _IPAddr = Dns.GetHostByName(_WantedComputerName).AddressList;
        private static string _RegoID = null;
        private static string _ProductCode = null;
        private static uint _IDNum = 0;
        private static ushort _Version = 0;
        private static ushort _ProductVersion = 0;
        private static ushort _Created = 0;
        private static KeyType _KeyType = KeyType.NO_KEY;
        private static ushort _TypeFlag = 0;
        private static KeyFlag _KeyFlag = 0;
        private static uint _ModuleFlag = 0;
        private static ushort _CheckFlag = 0;
        private static ushort _VersionFlag = 0;
        private static ushort _KeyDataRes1 = 0;
        private static ushort _KeyDataRes2 = 0;
        private static string _MACName = "";
        private static string _Email = null;
        private static uint _CRCTotal = 0;
        private static string _ServerData = null;
        /// <summary>
        /// Created by loadRegistry from the product name, the RegoID and the machine id.
        /// convertPacket uses it to decode packets, so it must be set before that call.
        /// </summary>
        private static Encrypt256 code = null;
        private static string _LastError = null;
        /// <summary>
        /// Each failing step sets this code together with _LastError, and LastError reads both.
        /// </summary>
        private static ErrorCode _ErrorCode = ErrorCode.NO_ERROR;
        /// <summary>
        /// Builds the query part shared by every server command, with each name=value pair ending
        /// in '&amp;'. The current kCount is included. When a server product code was given to
        /// init, it goes in RegName and the product name is sent separately; otherwise the product
        /// name itself is the RegName.
        /// </summary>
        private static string baseQuerry(string cmd, string RegoID, string Email) {
            String query = "cmd=" + HttpUtility.UrlEncode(cmd) + "&" +
                "KeyVersion=" + HttpUtility.UrlEncode(cvtVersion(MyKeyVersion)) + "&" +
                "RegoID=" + HttpUtility.UrlEncode(RegoID) + "&" +
                "Email=" + HttpUtility.UrlEncode(Email) + "&" +
                "Machine=" + HttpUtility.UrlEncode(_WantedComputerName) + "&" +
                "Mac=" + HttpUtility.UrlEncode(_WantedMAC) + "&" +
                "kcount=" + getLocalInt("kCount") + "&";
            if ((_KeyServerProductCode != null) && (_KeyServerProductCode.Length > 0)) {
                query +="RegName=" + HttpUtility.UrlEncode(_KeyServerProductCode) + "&" +
                         "ProductName=" + HttpUtility.UrlEncode(_ProductName) + "&" + 
                         "Version=" + HttpUtility.UrlEncode(cvtVersion(_WantedProductVersion)) + "&";
            } else {
                query +="RegName=" + HttpUtility.UrlEncode(_ProductName) + "&" + 
                         "Version=" + HttpUtility.UrlEncode(cvtVersion(_WantedProductVersion)) + "&";
            }
            return query;
        }
        /// <summary>
        /// Asks the server for a new RegoID. An empty string signals failure, and _LastError
        /// explains why. A returned RegoID is accepted only when it is longer than three
        /// characters.
        /// </summary>
        private static string server_rego(string email, string name, string phone, string address) {
            KeyValues kv = null; string error = "";
            string url = baseQuerry("newregoid", "", email);
            int i;
            // Every address of the host is sent as a repeated IpAddr parameter.
            for (i=0; i<_IPAddr.Length;i++)  {
                url +="IpAddr=" + _IPAddr[i].ToString() + "&";
            }
            url +="client_contact=" + HttpUtility.UrlEncode(name) + "&" +
                  "client_phone=" + HttpUtility.UrlEncode(phone) + "&" +
                  "client_address=" + HttpUtility.UrlEncode(address) + "&";
            url +="&";
	        try {
                kv = new KeyValues(_ServerURL + "?" + url, debug);
                server_decode(kv);
		        error = kv.getLabel("error");
		        if (error != null && error.Length > 0 ) {
			        _LastError = error;
			        _ErrorCode = ErrorCode.SERVER_REGOID_ERROR;
			        return "";
		        }
		        // The reply is passed through server_decode before its labels are read, so a
		        // registration reply can also install, unregister or disable a key.
		        error = kv.getLabel("regoid");
		        if (error.Length > 3) {
			        _ErrorCode = ErrorCode.NO_ERROR; 
                    return error;
		        }
		        _LastError = "Failed to Generate RegoID";
		        _ErrorCode = ErrorCode.SERVER_REGOID_ERROR;
                return "";
	        } catch {
		        _LastError = "Failed to connect to Key Server";
		        _ErrorCode = ErrorCode.SERVER_CONNECTION_ISSUE;
                return "";
	        }
        }
        /// <summary>
        /// Sends a free-text log message to the server. A server-reported error here is returned as
        /// SERVER_REGOID_ERROR.
        /// </summary>
        private static ErrorCode sendMessage(string msg, string Email) {
            KeyValues kv = null; string error;
            string url = baseQuerry("message", "", Email);
            url += "log=" + HttpUtility.UrlEncode(msg) + "&&";
	        try {
                kv = new KeyValues(_ServerURL + "?" + url, debug);
                server_decode(kv);
		        error = kv.getLabel("error");
		        if (error != null && error.Length > 0 ) {
			        _LastError = error;
			        _ErrorCode = ErrorCode.SERVER_REGOID_ERROR;
			        return _ErrorCode;
		        }
		        _ErrorCode = ErrorCode.NO_ERROR;
                return _ErrorCode;
	        } catch {
		        _LastError = "Failed to connect to Key Server";
		        _ErrorCode = ErrorCode.SERVER_CONNECTION_ISSUE;
                return _ErrorCode;
	        }
        }
        /// <summary>
        /// Applies the instructions found in any server reply. A non-empty Key label is stored with
        /// the current RegoID and Email and validated at once. If validation fails, the previous
        /// key is restored, or removed when there was none. An unregister value above 0 deletes the
        /// key, and a disable value of 1 sets the flag while 2 clears it.
        /// </summary>
        private static void server_decode(KeyValues kv) {
            string newKey = kv.getLabel("Key");
            if (newKey != null && newKey.Length > 0) {
                // The old key is kept so that a bad key from the server does not destroy a working
                // one.
                string oldKey = getLocal("Key");
                saveLocal("Key", newKey, true);
                if (_RegoID != null) saveLocal("RegoID", _RegoID, true);
                if (_Email != null) saveLocal("Email", _Email, true);
                // On failure, loadRegistry leaves its error code in place, and server_activate
                // reads that code after this call returns.
                if (!loadRegistry()) {
                    if (oldKey == null) {
                        deleteLocal("Key");
                    } else {
                        saveLocal("Key", oldKey, true);
                    }
                } else {
                    setRegistry();
                }
            }
            int check = kv.getIntLabel("unregister");
            if (check > 0) {
                deleteLocal("Key");
            }
            check = kv.getIntLabel("disable");
            if (check == 1) saveLocal("disable", 1, true);
            else if (check == 2) deleteLocal("disable");
        }
        /// <summary>
        /// Requests a key for the given RegoID and Email. Activate clears the error first, so a
        /// code other than NO_ERROR after server_decode comes from a rejected key. A reply with
        /// neither a Key label nor an error label still returns NO_ERROR.
        /// </summary>
        private static ErrorCode server_activate(string RegoID, string Email) {
            KeyValues kv = null; string error;
            string url = baseQuerry("activate", RegoID, Email);
            for (int i=0; i<_IPAddr.Length;i++)  {
                url +="IpAddr=" + _IPAddr[i].ToString() + "&";
            }
            url +="&";
            try {
                kv = new KeyValues(_ServerURL + "?" + url, debug);
                server_decode(kv);
                error = kv.getLabel("error");
                if (error != null && error.Length > 0 ) {
                    _LastError = error;
                    _ErrorCode = ErrorCode.SERVER_ACTIVATE_ERROR;
                    return _ErrorCode;
                }
                if (_ErrorCode != ErrorCode.NO_ERROR) return _ErrorCode;
            }
            catch {
                _LastError = "Failed to connect to Key Server";
                _ErrorCode = ErrorCode.SERVER_CONNECTION_ISSUE;
                return _ErrorCode;
            }
            _ErrorCode = ErrorCode.NO_ERROR;
            return _ErrorCode;
        }
        /// <summary>
        /// Asks the server to release the stored key. The last eight characters of the stored key
        /// are sent as CRC, so a stored key shorter than eight characters throws before any request
        /// is made.
        /// </summary>
        private static string server_deactivate() {
            KeyValues kv = null; string error;
            string cmd = getLocal("Key");
            if (cmd != null) cmd = cmd.Substring(cmd.Length -8);

            string url = baseQuerry("deactivate", getLocal("RegoID"), getLocal("Email")) +
		        "CRC=" + HttpUtility.UrlEncode(cmd) + "&";
            url +="&";
            try {
                kv = new KeyValues(_ServerURL + "?" + url, debug);
                server_decode(kv);
                error = kv.getLabel("error");
                if (error != null && error.Length > 0 ) {
                    _LastError = error;
                    _ErrorCode = ErrorCode.SERVER_DEACTIVATE_ERROR;
                    return null;
                }
            }
            catch {
                _LastError = "Failed to connect to Key Server";
                _ErrorCode = ErrorCode.SERVER_CONNECTION_ISSUE;
                return null;
            }
            // The "ok" label is the only success signal, and Deactivate treats null as failure.
            return kv.getLabel("ok");
        }
        /// <summary>
        /// Sends a check with the stored identity, the key's last eight characters, the run count
        /// and the optional caller message. It returns the reply's "ok" label, or null after a
        /// server error or a failed connection.
        /// </summary>
        private static string server_check(string toServer) {
            KeyValues kv = null; string error;
            string cmd = getLocal("Key");
            if (cmd != null) cmd = cmd.Substring(cmd.Length -8);
            string url = baseQuerry("check", getLocal("RegoID"), getLocal("Email")) +
		        "CRC=" + HttpUtility.UrlEncode(cmd) + "&" +
                "runcount=" + getLocalInt("Count") + "&" +
                "toServer=" + HttpUtility.UrlEncode(toServer) + "&";
            url +="&";
            try {
                kv = new KeyValues(_ServerURL + "?" + url, debug);
                server_decode(kv);
                error = kv.getLabel("error");
                if (error != null && error.Length > 0 ) {
                    _LastError = error;
                    _ErrorCode = ErrorCode.SERVER_ERROR;
                    return null;
                }
            }  catch {
                _LastError = "Failed to connect to Key Server";
                _ErrorCode = ErrorCode.SERVER_CONNECTION_ISSUE;
                return null;
            }
            return kv.getLabel("ok");
        }
        /// <summary>
        /// Reports a local failure to the server. When the server answers with an error label, the
        /// caller's code and text are kept. A failed connection replaces them with
        /// SERVER_CONNECTION_ISSUE, which KeyCheck checks for.
        /// </summary>
        private static string server_error(ErrorCode ecode, string error) {
            KeyValues kv = null; 
            string cmd = getLocal("Key");
            if (cmd != null) cmd = cmd.Substring(cmd.Length -8);
            string url = baseQuerry("error", getLocal("RegoID"), getLocal("Email")) +
		        "CRC=" + HttpUtility.UrlEncode(cmd) + "&" +
                "runcount=" + getLocalInt("Count") + "&" +
                "errorid=" + HttpUtility.UrlEncode(ecode.ToString()) + "&" +
                "error=" + HttpUtility.UrlEncode(error) + "&";
            url +="&";
            try {
                kv = new KeyValues(_ServerURL + "?" + url, debug);
                server_decode(kv);
                cmd = kv.getLabel("error");
                if (cmd != null && cmd.Length > 0 ) {
                    _LastError = error;
                    _ErrorCode = ecode;
                    return null;
                }
            }  catch {
                _LastError= "Failed to connect to Key Server";
                _ErrorCode = ErrorCode.SERVER_CONNECTION_ISSUE;
                return null;
            }
            return kv.getLabel("ok");
        }
        /// <summary>
        /// Turns the stored text of the key into bytes, taking two characters per byte with the
        /// first as the high nibble, and then decodes them with code. For example, "4F" gives (4
        /// &lt;&lt; 4) + 15 = 0x4F. Any character that is not a letter or a digit returns null.
        /// </summary>
        private static byte[] convertPacket(string data) {
            byte[] ret = null; int i;
            int len = 0;
            // Output holds one byte per character pair. With an odd length, reading the last
            // pair's second character goes past the string, and the catch returns null.
            int dl = data.Length / 2;
            ret = new byte[dl];
            try {
                for (i = 0; i < data.Length; i++) {
                    byte b;
                    if ((data[i] >= '0') && (data[i] <= '9')) {
                        b = (byte)(data[i] - '0');
                    } else if ((data[i] >= 'A') && (data[i] <= 'Z')) {
                        b = (byte)(data[i] - 'A' + 10);
                    } else if ((data[i] >= 'a') && (data[i] <= 'z')) {
                        b = (byte)(data[i] - 'a' + 10);
                    } else {
                        return null;
                    }
                    // Skips to the pair's second character. Together with the loop's own
                    // increment, each iteration consumes exactly two characters.
                    b <<= 4; i++;
                    if ((data[i] >= '0') && (data[i] <= '9')) {
                        b += (byte)(data[i] - '0');
                    } else if ((data[i] >= 'A') && (data[i] <= 'Z')) {
                        b += (byte)(data[i] - 'A' + 10);
                    } else if ((data[i] >= 'a') && (data[i] <= 'z')) {
                        b += (byte)(data[i] - 'a' + 10);
                    } else {
                        return null;
                    }
                    ret[len++] = b;
                }
            }
            catch { return null; }
            // reset runs before each decode, so a later call starts from the same cipher state.
            code.reset();
            ret = code.decode_byte(ret);
            return ret;
        }
        /// <summary>
        /// Parses the decoded key packet into the key fields and checks three big-endian checksums
        /// computed by CRC. The first covers the 7-byte product identity. The second covers the 23
        /// fixed field bytes plus the machine name. The third covers everything from the start
        /// through the email terminator. Any failure sets _LastError only, and loadRegistry
        /// supplies the error code.
        /// </summary>
        private static bool decodePacket(byte[] data) {
            clear();
            if (data == null) {
                _LastError = "No Key data provided";
                return false;
            }
            try {
                int pos = 0;
                // The first three bytes form the product code. The next four, read big-endian,
                // form the numeric ID, which ProductID and the RegoID comparison in loadRegistry
                // both use.
                _ProductCode = "";
                _ProductCode += (char)data[pos++];
                _ProductCode += (char)data[pos++];
                _ProductCode += (char)data[pos++];
                _IDNum = ((uint)data[pos] << 24)
                       + ((uint)data[pos+1] << 16)
                       + ((uint)data[pos + 2] << 8)
                       + ((uint)data[pos + 3]);
                pos += 4;
		        CRC crc = new CRC();
		        crc.add(data,0,pos);
		        uint crctot = crc.crc;
                if (   (data[pos] != (byte)((crctot >> 24) & 0xff))
		            || (data[pos+1] != (byte)((crctot >> 16) & 0xff))
		            || (data[pos+2] != (byte)((crctot >> 8) & 0xff))
		            || (data[pos+3] != (byte)((crctot >> 0) & 0xff))) {
			        _LastError = "PI Failed CRC Check";
                    return false;
		        }
        		pos += 4;
		        // pos2 marks the start of the fixed fields, which begin right after the first
		        // checksum at offset 11, so the second checksum can cover them.
		        int pos2 = pos;
		        _Version = (ushort)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
		        _ProductVersion = (ushort)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
		        _Created = (ushort)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
		        // Single byte holding both the mode bits and the check bits, which Mode, isTempKey
		        // and serverCheckLeft separate with masks.
		        _KeyType = (KeyType)data[pos++];
                _TypeFlag = (ushort)((data[pos] << 8) + data[pos + 1]);
		        pos += 2;
		        _KeyFlag = (KeyFlag)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
		        _ModuleFlag = ((uint)data[pos] << 24)
                            + ((uint)data[pos + 1] << 16)
                            + ((uint)data[pos + 2] << 8)
                            + ((uint)data[pos + 3]);
		        pos += 4;
		        _CheckFlag = (ushort)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
		        _VersionFlag = (ushort)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
            	_KeyDataRes1 = (ushort)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
		        _KeyDataRes2 = (ushort)((data[pos]<<8)+data[pos+1]);
		        pos += 2;
		        _MACName = "";
                // Zero-terminated machine name. A packet with no zero byte reads past its end and
                // falls into the overrun catch.
                while (data[pos] != 0) {
                    _MACName += (char)data[pos++];
		        }
		        pos++;
		        crc = new CRC();
		        // The length excludes the terminator just skipped, so the second checksum covers
		        // the fixed fields and the name characters only.
		        crc.add(data,pos2,pos-pos2-1);
		        crctot = crc.crc;
		        if (   (data[pos] != (byte)((crctot >> 24) & 0xff))
		            || (data[pos+1] != (byte)((crctot >> 16) & 0xff))
		            || (data[pos+2] != (byte)((crctot >> 8) & 0xff))
		            || (data[pos+3] != (byte)((crctot >> 0) & 0xff))) {
			        _LastError = "VC Failed CRC Check";
                    return false;
		        }
		        pos += 4;
		        _Email = "";
                while (data[pos] != 0) {
                    _Email += (char)data[pos++];
                }
		        pos++;
		        crc = new CRC();
		        // Unlike the second checksum, this one runs from offset 0 through the email's zero
		        // terminator. Its value is kept in _CRCTotal.
		        crc.add(data,0,pos);
		        _CRCTotal = crc.crc;
                if (   (data[pos] != (byte)((_CRCTotal >> 24) & 0xff))
		            || (data[pos+1] != (byte)((_CRCTotal >> 16) & 0xff))
		            || (data[pos+2] != (byte)((_CRCTotal >> 8) & 0xff))
		            || (data[pos+3] != (byte)((_CRCTotal >> 0) & 0xff))) {
			        _LastError = "ET Failed CRC Check";
                    return false;
		        }
		        pos += 4;
		        // Any bytes left after the last checksum reject the packet.
		        if (pos != data.Length) {
			        _LastError = "Failed Key Unrun";
                    return false;
		        }
             }
            catch {
                // An index past the end of the packet, from a truncated packet or a missing
                // terminator, ends up here.
                _LastError = "Failed Key Overrun";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs after each key is accepted locally. It raises the install counter kCount, which
        /// baseQuerry sends with every request, and stores the machine name decoded from the
        /// packet.
        /// </summary>
        private static void setRegistry() {
            int set = 1;
            set = getLocalInt("kCount");
            set++;
		    saveLocal("kCount",set,true);

		    saveLocal("Machine",_MACName,true);
        }
        /// <summary>
        /// Only the identity values are removed. Count, Time, STime, kCount and the disable flag
        /// stay.
        /// </summary>
        private static void clearRegistry() {
            deleteLocal("RegoID");
            deleteLocal("Email");
            deleteLocal("Key");
            deleteLocal("Machine");
        }
        /// <summary>
        /// Loads and validates the stored key. In order, it decodes the packet, checks that the
        /// product code and ID match the stored RegoID, then matches the Email and the machine id,
        /// and finally checks the version rule. Each failure sets _LastError and a specific
        /// _ErrorCode and returns false. A missing key gives NO_KEY_LOCATED.
        /// </summary>
        private static bool loadRegistry() {
            // if no RegoID exists then see if another version exists and grab it to
            // make this version RegoID
            if (getLocal("RegoID") == null)
                locateClosestVersionInfo();
            // The cipher key combines the product name, the stored RegoID and this machine's id.
            // When no RegoID is stored, the segment is just "()".
            string OwnerKey = _ProductName +
                "(" + getLocal("RegoID") + ")" +
                _WantedMAC;
            code = new Encrypt256(OwnerKey);
            string Packet = getLocal("Key");
            if (Packet != null) {
                byte[] data = convertPacket(Packet);
                if (data == null) {
                    _LastError = "Failed to convertPacket";
                    _ErrorCode = ErrorCode.INVALID_PACKET;
                    return false;
                }
                if (!decodePacket(data)) {
        			_ErrorCode = ErrorCode.INVALID_REGOID;
                    return false;
                }
                // The ID is unpadded here, so a key with code "ABC" and ID 42 matches a stored
                // RegoID of "abc42" regardless of case.
                string argh = _ProductCode + _IDNum;
                string org = getLocal("RegoID");
                if ((org != null) && (String.Compare(org, argh, true) != 0)) {
			        _LastError = "Key does not match RegoID (" + org + ")";
			        _ErrorCode = ErrorCode.INVALID_PRODID;
                    return false;
                }
                string email = getLocal("Email");
                if (String.Compare(_Email, email, true) != 0) {
			        _LastError = "Key does not match Email Address (" + email + ")";
			        _ErrorCode = ErrorCode.INVALID_EMAIL;
                    return false;
                }
                // _WantedMAC is derived on this machine at startup, so a key issued for another
                // machine id is rejected.
                if (String.Compare(_MACName,_WantedMAC, true) != 0) {
			        _LastError = "Key does not match Machine (" + email + ")";
			        _ErrorCode = ErrorCode.INVALID_MACHINE;
                    return false;
                }
                // Both values come from the packet, and the key's version flag decides how far
                // they may differ. VERSION_MATCH falls through with fail still true, so an exact
                // match is needed; VERSION_IGNORE accepts any pair.
                if (_VersionFlag != _ProductVersion) {
                    bool fail = true;
                    switch (_KeyFlag & KeyFlag.VERSION_MASK) {
                        case KeyFlag.VERSION_IGNORE:
                            fail = false;
                            break;
                        case KeyFlag.VERSION_MAJOR:
                            // Only the major byte must agree, so a flag of 0x0105 accepts product
                            // version 0x0102.
                            if ((_VersionFlag & 0xFF00) == (_ProductVersion & 0xFF00)) {
                                fail = false;
                            }
                            break;
                        case KeyFlag.VERSION_UPTO:
                            // The key covers versions up to its own, so a flag of 0x0200 accepts
                            // 0x0105 but not 0x0201. VERSION_UPTO_MAJOR compares the major bytes
                            // only.
                            if (_VersionFlag >= _ProductVersion) {
                                fail = false;
                            }
                            break;
                        case KeyFlag.VERSION_UPTO_MAJOR:
                            if ((_VersionFlag & 0xFF00) >= (_ProductVersion & 0xFF00)) {
                                fail = false;
                            }
                            break;
                        case KeyFlag.VERSION_MATCH:
                            break;
                    }
                    if (fail) {
                        _LastError = "Key for incorrect version (" + _VersionFlag + ")";
                        _ErrorCode = ErrorCode.INVALID_VERSION;
                        return false;
                    }
                }
                return true;
            }
		    _LastError = "No Key Located";
		    _ErrorCode = ErrorCode.NO_KEY_LOCATED;
            return false;
        }

        /// <summary>
        /// Opens the subkey SOFTWARE\BRIROVEL\&lt;product&gt;-v&lt;major&gt;.&lt;minor&gt; under
        /// HKEY_LOCAL_MACHINE for writing, creating each missing level. The caller owns the
        /// returned key.
        /// </summary>
        private static RegistryKey getBaseReg() {
            RegistryKey l;
            // For product "Foo" at wanted version 0x0102, the path is "Foo-v1.2". This is why init
            // must run before any local value is read or written.
            string path = _ProductName + "-v" + ((_WantedProductVersion & 0xFF00) >> 8) + "." + (_WantedProductVersion & 0x00FF);
            l = Registry.LocalMachine;
            RegistryKey r = l.OpenSubKey("SOFTWARE", true);
            if (r == null) {
                l.CreateSubKey("SOFTWARE");
                r = l.OpenSubKey("SOFTWARE", true);
            }
            l.Close();
            l = r.OpenSubKey("BRIROVEL", true);
            if (l == null) {
                r.CreateSubKey("BRIROVEL");
                l = r.OpenSubKey("BRIROVEL", true);
            }
            r.Close();
            r = l.OpenSubKey(path, true);
            if (r == null) {
                l.CreateSubKey(path);
                r = l.OpenSubKey(path, true);
            }
            l.Close();
            return r;
        }
        /// <summary>
        /// Deletes the whole subkey of this product version, with every value stored in it. A
        /// missing subkey is ignored, and a missing product name throws before anything is deleted.
        /// </summary>
        private static void removeBaseReg() {
            RegistryKey l;
            l = Registry.LocalMachine;
            RegistryKey r = l.OpenSubKey("SOFTWARE", true);
            if (r == null) {
                l.CreateSubKey("SOFTWARE");
                r = l.OpenSubKey("SOFTWARE", true);
            }
            l.Close();
            l = r.OpenSubKey("BRIROVEL", true);
            if (l == null) {
                r.CreateSubKey("BRIROVEL");
                l = r.OpenSubKey("BRIROVEL", true);
            }
            r.Close();
            if (_ProductName == null) throw new Exception("Need to call 'Key.init(..)' first");
            string path = _ProductName + "-v" + ((_WantedProductVersion & 0xFF00) >> 8) + "." + (_WantedProductVersion & 0x00FF);
            try {
                l.DeleteSubKeyTree(path);
            }
            catch { 
            }
            l.Close();
        }
        /// <summary>
        /// Called when the current version has no RegoID. It scans sibling "&lt;product&gt;-v"
        /// subkeys that hold a RegoID and copies RegoID and Email from the chosen one into the
        /// current version's subkey, so a key can be activated again without a new registration.
        /// </summary>
        private static void locateClosestVersionInfo() {
            RegistryKey l, r, w;
            string path = _ProductName + "-v" + ((_WantedProductVersion & 0xFF00) >> 8) + "." + (_WantedProductVersion & 0x00FF);
            string origPath = _ProductName + "-v";
            int origLen = origPath.Length;
            string found = null;
            l = Registry.LocalMachine;
            r = l.OpenSubKey("SOFTWARE", true);
            if (r == null) {
                l.CreateSubKey("SOFTWARE");
                r = l.OpenSubKey("SOFTWARE", true);
            }
            l.Close();
            l = r.OpenSubKey("BRIROVEL", true);
            if (l == null) {
                r.CreateSubKey("BRIROVEL");
                l = r.OpenSubKey("BRIROVEL", true);
            }
            r.Close();
            string[] lookat = l.GetSubKeyNames();
            // The smallest signed difference wins. Wanting 0x0200, a stored 0x0105 gives 251, but
            // a stored 0x0300 gives -256, so a newer version is picked over an older one.
            int   distance = 99999;
            foreach (string look in lookat) {
                if ((look.Length > origLen) && (String.Compare(origPath, look.Substring(0,origLen), true) == 0)) {
                    // The part after "-v" must parse with cvtVersion; a sibling such as
                    // "Foo-vbeta" makes this throw.
                    int ver = cvtVersion(look.Substring(origLen));
                    int dist = _WantedProductVersion - ver;
                    if (dist < distance) {
                        w = l.OpenSubKey(look, true);
                        if (w.GetValue("RegoID") != null) {
                            found = look;
                            distance = dist;
                        }
                        w.Close();
                    }
                }
            }
            // The copy is made only when the current version's subkey already exists. getBaseReg
            // has normally created it earlier in loadRegistry.
            if (found != null) {
                // Just load and save it for now
                r = l.OpenSubKey(path, true);
                w = l.OpenSubKey(found, true);
                l.Close();
                if ((w != null) && (r != null)) {
                    object v = w.GetValue("RegoID");
                    r.SetValue("RegoID", v);
                    v = w.GetValue("Email");
                    r.SetValue("Email", v);
                }
                w.Close();
                r.Close();
            }
        }
        /// <summary>
        /// Native call that returns a sequential UUID. In such a UUID the last six bytes are the
        /// node id, which on most machines is a network adapter address.
        /// </summary>
        [DllImport("rpcrt4.dll", SetLastError=true)]
        static extern int UuidCreateSequential(out Guid guid);
        /// <summary>
        /// Any nonzero status throws, including the status that means the UUID is unique only to
        /// this computer. getMACAddress turns that exception into its host-name fallback.
        /// </summary>
        private static Guid UuidCreateSequential()
        {
            Guid guid; int result = UuidCreateSequential(out guid);
            if (result != 0)
            {
                throw new ApplicationException("UuidCreateSequential failed: " + result);
            }
            return guid;
        }
        /// <summary>
        /// Produces the machine id used in requests and in the key match. It is 12 uppercase hex
        /// digits taken from the node bytes of a sequential UUID, or the host name when the native
        /// call fails.
        /// </summary>
        private static string getMACAddress()
        {
            try
            {
                Guid sequentialGuid = UuidCreateSequential();
                byte[] bytes = sequentialGuid.ToByteArray();
                string macAddress = "";
                // Guid.ToByteArray keeps the final eight bytes in their textual order, so the last
                // six bytes are the node id in display order.
                for (int i = bytes.Length - 6; i < bytes.Length; i++)
                {
                    macAddress += bytes[i].ToString("X2");
                }
                return macAddress;
            }
            catch
            {
                return System.Net.Dns.GetHostName();
            }
        }

        /// <summary>
        /// Console entry point that exercises the flow. It runs init, with the server URL taken
        /// from the first argument when one is given, then deactivates, activates through the
        /// server with a test RegoID and deactivates again.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        { init(args.Length > 0 ? args[0] : null, "Multi-SWAC", "", "1.0", true);
          Deactivate();
          Activate("TST0001", "tester@mail.example", null);
          Deactivate();
        }
    }
}
