using System;
using Microsoft.Win32;

namespace BRIROVEL {
    /// <summary>
    /// This enumeration is used to specify failed reasons
    /// return from iKey methods
    /// </summary>
    public enum ErrorCode : ushort { NO_ERROR = 0, DISABLED_KEY = 0x400, NO_KEY_LOCATED = 1, INVALID_PACKET, 
        /// <summary>
        /// Members after NO_KEY_LOCATED are numbered implicitly, so INVALID_PACKET is 2,
        /// INVALID_REGOID is 3 and SERVER_INIT_ERROR ends at 19. Inserting or reordering a member
        /// shifts every later value, so add new codes only at the end. DISABLED_KEY sits apart at
        /// 0x400, clear of this run.
        /// </summary>
        INVALID_REGOID, INVALID_PRODID, INVALID_EMAIL, INVALID_MACHINE, INVALID_VERSION, UPDATE_COUNT_FAILED,
        UPDATE_DATE_FAILED, KEY_ALREADY_REGISTERED, KEY_ALREADY_INSTALLED, KEY_FOR_INCORRECT_PRODUCT,
        ACTIVATE_KEY_FAILED, SERVER_REGOID_ERROR, SERVER_ACTIVATE_ERROR, SERVER_DEACTIVATE_ERROR, SERVER_ERROR,
        SERVER_CONNECTION_ISSUE, SERVER_INIT_ERROR
    };

    /// <summary>
    /// This enumeration is used by iKey._GetMode() method, specifying 
    /// verification frequency.
    /// </summary>
    public enum KeyType : uint { NO_KEY = 0, DISABLED_KEY = 0xFF000000, RES_MASK=0xF00, CHECK_AMASK=0xC0, MODE_AMASK=0x38, 
        /// <summary>
        /// A mode value packs three fields: TYPE in bits 0-2 (TYPE_AMASK), MODE in bits 3-5
        /// (MODE_AMASK) and CHECK in bits 6-7 (CHECK_AMASK). For example, 0x97 = CHECK_COUNT 0x80 |
        /// MODE_TEMP_COUNT 0x10 | TYPE_UNLIMITED 7. CHECK_ALWAYS, MODE_INVALID and TYPE_COUNT are
        /// all 0, so test a field by masking and then comparing for equality. A bit test or HasFlag
        /// on a zero member is always true.
        /// </summary>
        TYPE_AMASK=7, RES_DATA=0x100, CHECK_ALWAYS=0, CHECK_NEVER=0x40, CHECK_COUNT=0x80, CHECK_TIME=0xC0, 
        /// <summary>
        /// MODE values are whole field values, not separate bits. MODE_MODULE 0x18 equals
        /// MODE_TEMP_TIME | MODE_TEMP_COUNT, so it must be compared after masking with MODE_AMASK.
        /// </summary>
        MODE_INVALID=0, MODE_TEMP_TIME=0x8, MODE_TEMP_COUNT=0x10, MODE_MODULE=0x18, 
        MODE_FULL1=0x20, MODE_FULL2=0x28, MODE_FULL3=0x30, MODE_FULL_FEATURED=0x38, 
        TYPE_COUNT=0, TYPE_RES1=1, TYPE_RES2=2, TYPE_RES3=3, TYPE_RES4=4, TYPE_RES5=5, TYPE_RES6=6, TYPE_UNLIMITED=7
    };

    /// <summary>
    /// This enumeration is used by iKey._GetActiveModules() method, specifying
    /// which modulesa are active for this key.
    /// </summary>
    public enum ModuleFlag : uint { 
        /// <summary>
        /// Each module has its own bit, so combine modules with | and test with &amp;. The enum is
        /// uint because MODULE32 needs the top bit, 0x80000000.
        /// </summary>
        MODULE1=1, MODULE2=2, MODULE3=4, MODULE4=8, MODULE5=0x10, MODULE6=0x20, MODULE7=0x40, MODULE8=0x80,
        MODULE9 = 0x100, MODULE10 = 0x200, MODULE11 = 0x400, MODULE12 = 0x800, MODULE13 = 0x1000, MODULE14 = 0x2000, MODULE15 = 0x4000, MODULE16 = 0x8000,
        MODULE17 = 0x10000, MODULE18 = 0x20000, MODULE19 = 0x40000, MODULE20 = 0x80000, MODULE21 = 0x100000, MODULE22 = 0x200000, MODULE23 = 0x400000, MODULE24 = 0x800000,
        MODULE25 = 0x1000000, MODULE26 = 0x2000000, MODULE27 = 0x4000000, MODULE28 = 0x8000000, MODULE29 = 0x10000000, MODULE30 = 0x20000000, MODULE31 = 0x40000000, MODULE32 = 0x80000000,
        /// <summary>
        /// MODULEALL has all 32 bits set, so every &amp; test against it succeeds.
        /// </summary>
        MODULEALL = 0xffffffff
    };

    /// <summary>
    /// VERSION_MASK covers the low three bits, and the VERSION_ values are numbers within that
    /// field, not flags. VERSION_UPTO is 3, the same as VERSION_IGNORE | VERSION_MAJOR, so mask
    /// with VERSION_MASK and compare for equality.
    /// </summary>
    public enum KeyFlag : ushort {
        /// <summary>
        /// TEMP_MASK 0xFFF0 keeps everything except the low four bits, and those four bits include
        /// the version field.
        /// </summary>
        RESERVE_BITS = 8, TEMP_MASK= 0xFFF0, 
        VERSION_MASK = 7, VERSION_IGNORE=1, VERSION_MAJOR=2, VERSION_UPTO=3, VERSION_UPTO_MAJOR=4, 
        VERSION_MATCH=5
    };

    /// <summary>
    /// A date split into parts. The day and month fit in a byte, and the year needs a ushort.
    /// </summary>
    public interface iKeyDate{
	    // get portion of Date
        byte _day();
        byte _month();
        ushort _year();

        string _dmy();
        string _ddmmyyyy();
        string _mdy();
        string _mmddyyyy();
    }

    /// <summary>
    /// This interface provides all methods for application to interact with 
    /// KeyDLL object
    /// </summary>
    public interface iKey{
        /// <summary>This method recognised machine and the key stored </summary>
        /// <param name='ServerURL'> Registration server opertaing the key </param>
        /// <param name='ProductName'> Key must match this product name </param>
        /// <param name='KeyServerProductCode'> Product code used in Key Server Database to 
        ///     distigush this one from others </param>
        /// <param name='PVersion'> Key class must match this Product Version </param>
        /// <param name='debug'> turn on special debug message if true </param>
        void _init(String ServerURL, String ProductName, String KeyServerProductCode, String PVersion, bool debug);

        String _getMac();    // Return MAC address of this computer
        /// <summary> Return a string that can be used as Registration ID </summary>
        /// <param name='email'> Customer's email address, blank if not available </param>
        /// <param name='name'> Customer's name, blank if not available </param>
        /// <param name='phone'> Customer's phone number, blank if not available </param>
        /// <param name='address'> Customer's address, blank if not available </param>
        String _getRegoID(String email, String name, String phone, String address);
        /// <summary>
        /// This method send all information to server to be saved in a database
        /// such that us support staff can use it in the future
        /// </summary>
        /// <param name='msg'> Additional note that may be added to database </param>
        /// <param name='email'> Customer email address so they can be reach if needed </param>
        ErrorCode _sendMessage(String msg, String email);
        /// <summary>
        /// This method is used to regsiter and activated the KeyDLL object
        /// </summary>
        /// <param name="RegoID"> Registration ID that customer sent to Licence Key Support Team </param>
        /// <param name='Email'> Customer email address so they can be reach if needed </param>
        /// <param name='ManualKey'> If specified, this Key will be installed </param>
        ErrorCode _Activate(String RegoID, String Email,  String ManualKey);
        /// <summary>
        /// After a successful deactivate, the same key can be activated again through _Activate on
        /// another machine.
        /// </summary>
        ErrorCode _Deactivate(); // call to deactivate,so that it can be reactived on another compputer
        /// <summary>
        /// This method checks if the which Key is appropriate for each verification frequency
        /// </summary>
        /// <param name="toServer"> Some customer may want to specify that they do not want us to know
        /// every time when and how often user activates software </param>
        ErrorCode _KeyCheck(String toServer);
        /// <summary>
        /// Return a string stroing LAST error occured
        /// </summary>
        String _GetLastError();
        /// <summary>
	    /// return key version, since Keyfile may have multiple versions
        /// </summary>
	    String _GetKeyVersion();
        /// <summary>
	    /// return the email address specified at time of key installation.
        /// </summary>
	    String _GetEmail();
        /// <summary>
	    /// return the ShortCode identifying the product this key is genearte for
        /// </summary>
	    String _GetProductID();
        /// <summary>
	    /// return the product version of the software in verified key
        /// </summary>
	    String _GetProductVersion();
        /// <summary>
	    /// return when the key generated
        /// </summary>
        iKeyDate _GetCreated();
        /// <summary>
	    /// return the how key is released by key owner for security
        /// </summary>
	    KeyType _GetMode();
        //                      Module feature fields -----------------
        /// <summary>
	    /// return modules selected by key owner
        /// </summary>
	    ModuleFlag _GetActiveModules();
        /// <summary>
	    /// return true only for TempKey, time and use count based key 
        /// </summary>
        bool _isTempKey();
        /// <summary>
	    /// return days left till key expire -- for TempKey
        /// </summary>
	    int _tempDaysLeft();
        /// <summary>
	    /// return number of use left -- for TempKey
        /// </summary>
	    int _serverCheckLeft();
        /// <summary>
	    /// return date of last KEYCHECK -- for TempKey
        /// </summary>
	    iKeyDate _LastCheck();
        /// <summary>
	    /// return last date of server check
        /// </summary>
	    iKeyDate _LastServerCheck();
        /// <summary>
	    /// return server and local record
        /// </summary>
	    int _RunXTimes();
	    /// <summary>
	    /// Must be called after _init, since _init supplies the server URL and product the key is
	    /// matched against.
	    /// </summary>
	    String _GetfromServer();

        /// <summary>This method overvrite settings in local machine registry database 
        /// with special label xlabel, if overWrite is false, then NO action
        /// </summary>
	    bool _saveLocal(String xlabel,String xvalue, bool overWrite);
        /// <summary>
        /// This method overvrite settings in local machine registry database with special
        /// label xlabel, if overWrite is false, then NO action
        /// </summary>
	    bool _saveLocal(String xlabel,int    xvalue, bool overWrite);

        /// <summary>
        /// Retrieve a value store in Local Machine registry
        /// </summary>
	    String _getLocal(String label);
        /// <summary>
        /// Retrieve an integer value store in Local Machine registry
        /// </summary>
	    int _getLocalInt(String label);
        /// <summary>
        /// Remove a special values from Local Machine registry
        /// </summary>
	    bool _deleteLocal(String xlabel);
        /// <summary>
        /// Returns every label stored through _saveLocal, so each entry can be passed to _getLocal
        /// or _deleteLocal.
        /// </summary>
        String[] _getLocal();   // return all Local labels
    };
}
