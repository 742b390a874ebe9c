/*
 * Defines the column layout, event type codes and process type codes of a tab-separated
 * supervision log, and tracks per-event integer ranges over its columns. The SPRVSCOL constants
 * index rows of SPRVSCOLS_INFOS, and the SPRVSCOLINFO constants index the values within a row.
 * SprvsEventDomain walks columns 0 to SPRVSCOL_EMPTY-1 and uses each row's domain flag to decide
 * which columns carry a min/max range. Callers feed split lines to UpdateDomain, test values with
 * IsValueInDomain and write the bounds out with SaveDomain.
 */
using System;

using System.Management;
using System.IO;

namespace melbenex 
{
  /// <summary>
  /// Holds only constants and two static tables; the column indices must stay in step with the row
  /// order of SPRVSCOLS_INFOS.
  /// </summary>
  class SprvsUtil
  {

    /// <summary>
    /// Each SPRVSCOL value is both a field position in a split log line and a row index into
    /// SPRVSCOLS_INFOS.
    /// </summary>
    public const int    SPRVSCOL_EVENTSENDTIME=0;
    public const int    SPRVSCOL_COMPUTERNAME=1;
    public const int    SPRVSCOL_CONNECTIONID=2;
    public const int    SPRVSCOL_EVENTNAME=3;
    public const int    SPRVSCOL_EVENTTIME=4;
    public const int    SPRVSCOL_CACHE_GBMATT_HITRATE=5;
    public const int    SPRVSCOL_CACHE_GBMATT_FILLRATE=6;
    public const int    SPRVSCOL_CACHE_GBMDOBJ_HITRATE=7;
    public const int    SPRVSCOL_CACHE_GBMDOBJ_FILLRATE=8;
    public const int    SPRVSCOL_CACHE_GBMDLINK_HITRATE=9;
    public const int    SPRVSCOL_CACHE_GBMDLINK_FILLRATE=10;
    public const int    SPRVSCOL_CACHE_GBMDSLAVE_HITRATE=11;
    public const int    SPRVSCOL_CACHE_GBMDSLAVE_FILLRATE=12;
    public const int    SPRVSCOL_CACHE_GBMDBLOB_HITRATE=13;
    public const int    SPRVSCOL_CACHE_GBMDBLOB_FILLRATE=14;
    public const int    SPRVSCOL_CACHE_RDBMSSTAT_HITRATE=15;
    public const int    SPRVSCOL_CACHE_RDBMSSTAT_FILLRATE=16;
    public const int    SPRVSCOL_GBMM_DATAREAD_CNT=17;
    public const int    SPRVSCOL_GBMM_DATAREAD_AVG=18;
    public const int    SPRVSCOL_GBMM_DATAWRITE_CNT=19;
    public const int    SPRVSCOL_GBMM_DATAWRITE_AVG=20;
    public const int    SPRVSCOL_GBMM_BLOBREAD_CNT=21;
    public const int    SPRVSCOL_GBMM_BLOBREAD_AVG=22;
    public const int    SPRVSCOL_GBMM_BLOBWRITE_CNT=23;
    public const int    SPRVSCOL_GBMM_BLOBWRITE_AVG=24;
    public const int    SPRVSCOL_RDBMS_DATAREAD_CNT=25;
    public const int    SPRVSCOL_RDBMS_DATAREAD_AVG=26;
    public const int    SPRVSCOL_RDBMS_DATAWRITE_CNT=27;
    public const int    SPRVSCOL_RDBMS_DATAWRITE_AVG=28;
    public const int    SPRVSCOL_RDBMS_BLOBREAD_CNT=29;
    public const int    SPRVSCOL_RDBMS_BLOBREAD_AVG=30;
    public const int    SPRVSCOL_RDBMS_BLOBWRITE_CNT=31;
    public const int    SPRVSCOL_RDBMS_BLOBWRITE_AVG=32;
    public const int    SPRVSCOL_ERRORS=33;
    public const int    SPRVSCOL_VATTINVOKE_CNT=34;
    public const int    SPRVSCOL_VATTINVOKE_AVG=35;
    public const int    SPRVSCOL_HXX=36;
    public const int    SPRVSCOL_HLST=37;
    public const int    SPRVSCOL_JSONOBJ=38;
    public const int    SPRVSCOL_GDIOBJ=39;
    public const int    SPRVSCOL_LONGESTMACROS=40;
    public const int    SPRVSCOL_HANDLES=41;
    public const int    SPRVSCOL_VIRTUALMEM=42;
    public const int    SPRVSCOL_WORKINGSET=43;
    public const int    SPRVSCOL_SPRO=44;
    public const int    SPRVSCOL_FREEVIRTUALMEM=45;
    public const int    SPRVSCOL_FREEPHYSMEM=46;
    public const int    SPRVSCOL_CPULOAD=47;
    public const int    SPRVSCOL_SYSFREEDISKSPACE=48;
    public const int    SPRVSCOL_PID_CREATIONDATE=49;
    public const int    SPRVSCOL_PTYPE=50;
    public const int    SPRVSCOL_EVENTTYPE=51;
    public const int    SPRVSCOL_IDSESSION=52;
    public const int    SPRVSCOL_EVENTDATA=53;
    /// <summary>
    /// EMPTY also serves as the column count: the loops in SprvsEventDomain stop before it, so its
    /// own row is never saved, updated or tested.
    /// </summary>
    public const int    SPRVSCOL_EMPTY=54;
    /// <summary>
    /// Type codes stored in the SPRVSCOLINFO_TYPE slot of each row.
    /// </summary>
    public const int    SPRVSCOL_TYPE_STRING=0;
    public const int    SPRVSCOL_TYPE_INT=1;
    public const int    SPRVSCOL_TYPE_DATE=2;
    /// <summary>
    /// Indices into a row of SPRVSCOLS_INFOS: name, type code, domain flag and column width.
    /// </summary>
    public const int    SPRVSCOLINFO_NAME=0;
    public const int    SPRVSCOLINFO_TYPE=1;
    public const int    SPRVSCOLINFO_DOMAIN=2;
    public const int    SPRVSCOLINFO_COLWIDTH=3;

    public const string SPRVSLOG_VERSION_1_0="File Version: 1.0";
    public const string SPRVSLINE_VERSION="# Mega Supervision File Version: 1.0";
    /// <summary>
    /// SPRVSLINE_VERSION is this prefix followed by " 1.0", so the prefix alone matches a version
    /// line whatever its number.
    /// </summary>
    public const string SPRVSLINE_VERSIONPRFX="# Mega Supervision File Version:";

    /// <summary>
    /// One-letter event type codes; each _INDEX constant is the row of that type in
    /// SPRVSTYPES_INFOS, and PROP_NAME or PROP_CODE picks the name or the code within that row.
    /// </summary>
    public const string SPRVSTYPE_USERACTION="A";
    public const string SPRVSTYPE_ERRORR="E";
    public const string SPRVSTYPE_SCHEDULEDSTATEREPORT="S";
    public const string SPRVSTYPE_ALERT="W";
    public const int    SPRVSTYPE_USERACTION_INDEX=0;
    public const int    SPRVSTYPE_ERRORR_INDEX=1;
    public const int    SPRVSTYPE_SCHEDULEDSTATEREPORT_INDEX=2;
    public const int    SPRVSTYPE_ALERT_INDEX=3;
    public const int    SPRVSTYPE_PROP_NAME=0;
    public const int    SPRVSTYPE_PROP_CODE=1;

    /// <summary>
    /// One-letter process type codes, grouped by name into desktop, server and web kinds.
    /// </summary>
    public const string SPRVSPROCESSTYPE_DESKTOP_ADMINISTRATION="A";
    public const string SPRVSPROCESSTYPE_DESKTOP_MEGA="M";
    public const string SPRVSPROCESSTYPE_DESKTOP_AUTOMATION="N";
    public const string SPRVSPROCESSTYPE_DESKTOP_MKEY="K";
    public const string SPRVSPROCESSTYPE_SERVER_SSP="S";
    public const string SPRVSPROCESSTYPE_SERVER_MWAS="W";
    public const string SPRVSPROCESSTYPE_SERVER_FCGI="F";
    public const string SPRVSPROCESSTYPE_SERVER_MWUM="U";
    public const string SPRVSPROCESSTYPE_SERVER_WMUM="V";
    public const string SPRVSPROCESSTYPE_SERVER_WMIPROVIDER="P";
    public const string SPRVSPROCESSTYPE_SERVER_MEGATOOL="G";
    public const string SPRVSPROCESSTYPE_WEB_SPRO="R";
    public const string SPRVSPROCESSTYPE_WEB_SITE="T";
    public const string SPRVSPROCESSTYPE_WEB_SSP_SPRO="O";
    public const string SPRVSPROCESSTYPE_WEB_SSP_SITE="I";
    public const string SPRVSPROCESSTYPE_UNKNOWN="X";
    public const string SPRVSPROCESSTYPES_DEFAULT="AMNRTOI";

    /// <summary>
    /// Row order must match the SPRVSCOL indices, giving 55 rows including EMPTY. The third value
    /// is the domain flag, which is true for indices 5 to 39 and 41 to 48; the LONGESTMACROS string
    /// column at 40 breaks that run. Values are boxed, so SprvsEventDomain tests the flag with
    /// Equals(true).
    /// </summary>
    public static Object[,] SPRVSCOLS_INFOS={
        {"EVENTSENDTIME",SPRVSCOL_TYPE_DATE,false,60}
        ,{"COMPUTERNAME",SPRVSCOL_TYPE_STRING,false,50}
        ,{"CONNECTIONID",SPRVSCOL_TYPE_STRING,false,70}
        ,{"EVENTNAME",SPRVSCOL_TYPE_STRING,false,50}
        ,{"EVENTTIME",SPRVSCOL_TYPE_INT,false,50}
        ,{"CACHE_GBMATT_HITRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMATT_FILLRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDOBJ_HITRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDOBJ_FILLRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDLINK_HITRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDLINK_FILLRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDSLAVE_HITRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDSLAVE_FILLRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDBLOB_HITRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_GBMDBLOB_FILLRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_RDBMSSTAT_HITRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"CACHE_RDBMSSTAT_FILLRATE",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_DATAREAD_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_DATAREAD_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_DATAWRITE_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_DATAWRITE_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_BLOBREAD_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_BLOBREAD_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_BLOBWRITE_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"GBMM_BLOBWRITE_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_DATAREAD_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_DATAREAD_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_DATAWRITE_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_DATAWRITE_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_BLOBREAD_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_BLOBREAD_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_BLOBWRITE_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"RDBMS_BLOBWRITE_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"ERRORS",SPRVSCOL_TYPE_INT,true,50}
        ,{"VATTINVOKE_CNT",SPRVSCOL_TYPE_INT,true,50}
        ,{"VATTINVOKE_AVG",SPRVSCOL_TYPE_INT,true,50}
        ,{"HXX",SPRVSCOL_TYPE_INT,true,50}
        ,{"HLST",SPRVSCOL_TYPE_INT,true,50}
        ,{"JSONOBJ",SPRVSCOL_TYPE_INT,true,50}
        ,{"GDIOBJ",SPRVSCOL_TYPE_INT,true,50}
        ,{"LONGESTMACROS",SPRVSCOL_TYPE_STRING,false,50}
        ,{"HANDLES",SPRVSCOL_TYPE_INT,true,50}
        ,{"VIRTUALMEM",SPRVSCOL_TYPE_INT,true,50}
        ,{"WORKINGSET",SPRVSCOL_TYPE_INT,true,50}
        ,{"SPRO",SPRVSCOL_TYPE_INT,true,50}
        ,{"FREEVIRTUALMEM",SPRVSCOL_TYPE_INT,true,50}
        ,{"FREEPHYSMEM",SPRVSCOL_TYPE_INT,true,50}
        ,{"CPULOAD",SPRVSCOL_TYPE_INT,true,50}
        ,{"SYSFREEDISKSPACE",SPRVSCOL_TYPE_INT,true,50}
        ,{"PID_CREATIONDATE",SPRVSCOL_TYPE_STRING,false,80}
        ,{"PTYPE",SPRVSCOL_TYPE_STRING,false,50}
        ,{"EVENTTYPE",SPRVSCOL_TYPE_STRING,false,50}
        ,{"IDSESSION",SPRVSCOL_TYPE_STRING,false,50}
        ,{"EVENTDATA",SPRVSCOL_TYPE_STRING,false,50}
        ,{"EMPTY",SPRVSCOL_TYPE_STRING,false,50}
    };

    /// <summary>
    /// Rows follow the SPRVSTYPE_*_INDEX order, and each pairs a type name with its one-letter
    /// code.
    /// </summary>
    public static Object[,] SPRVSTYPES_INFOS ={
        {"USERACTION",SPRVSTYPE_USERACTION}
        ,{"ERRORR",SPRVSTYPE_ERRORR}
        ,{"SCHEDULEDSTATEREPORT",SPRVSTYPE_SCHEDULEDSTATEREPORT}
        ,{"ALERT",SPRVSTYPE_ALERT}
    };

  }

  /// <summary>
  /// Holds the observed integer range of every domain column for one event key and event type.
  /// </summary>
  class SprvsEventDomain
  {
      String  sEventKey;
      String  sEventType;
      /// <summary>
      /// Bounds per column, sized SPRVSCOL_EMPTY (54) so indices 0 to 53 are valid; columns without
      /// the domain flag stay 0.
      /// </summary>
      int[]   naMax;
      int[]   naMin;

      public SprvsEventDomain(String  sKey, String  sType)
      {
          naMax = new int[SprvsUtil.SPRVSCOL_EMPTY];
          naMin = new int[SprvsUtil.SPRVSCOL_EMPTY];
          sEventKey = sKey;  
          sEventType = sType;  
          // Both bounds start at 0, so every range includes 0: after only positive values min
          // stays 0, and after only negative ones max stays 0.
          for (int nCol = 0; nCol < SprvsUtil.SPRVSCOL_EMPTY; nCol++)
          {
             naMax[nCol] = naMin[nCol] = 0;
          }
      }

      /// <summary>
      /// Writes two lines, the max line first and then the min line, with a tab after each of the
      /// 54 fields, so each line ends in a tab. Domain columns get their bound, EVENTNAME gets the
      /// event key, EVENTTYPE gets the event type, and every other column is left empty. Returns
      /// true once both writes complete; an exception from a write propagates.
      /// </summary>
      public bool SaveDomain( ref System.IO.StreamWriter  file )
      {
          bool    bOk = false;
          String  sMaxLine = "";
          String  sMinLine = "";

          for (int nCol = 0; nCol < SprvsUtil.SPRVSCOL_EMPTY; nCol++)
          { 
              if (SprvsUtil.SPRVSCOLS_INFOS[nCol, SprvsUtil.SPRVSCOLINFO_DOMAIN].Equals(true))
              {
                 sMaxLine += naMax[nCol];
                 sMinLine += naMin[nCol];
              }
              else
              if (nCol== SprvsUtil.SPRVSCOL_EVENTNAME)
              {
                 sMaxLine += sEventKey;
                 sMinLine += sEventKey;
              }
              else
              if (nCol== SprvsUtil.SPRVSCOL_EVENTTYPE)
              {
                 sMaxLine += sEventType;
                 sMinLine += sEventType;
              }
              // The tab is appended even after an empty field, keeping each field's position equal
              // to its SPRVSCOL index.
              sMaxLine += "\t";
              sMinLine += "\t";
          } 

          file.WriteLine( sMaxLine );
          file.WriteLine( sMinLine );
          bOk = true;

        return bOk;
      }

      /// <summary>
      /// Widens the ranges using one split log line. sFields must reach at least index 48, the last
      /// domain column, or indexing throws; fields that do not parse as an int, including empty
      /// ones, are skipped. Always returns true. Example from fresh bounds: 70 raises max from 0 to
      /// 70, then -3 lowers min from 0 to -3, then 20 changes nothing.
      /// </summary>
      public bool UpdateDomain(ref   String[]  sFields)
      {
          bool bOk = true;
          for (int nCol = 0; nCol < SprvsUtil.SPRVSCOL_EMPTY; nCol++)
          {
             if (SprvsUtil.SPRVSCOLS_INFOS[nCol, SprvsUtil.SPRVSCOLINFO_DOMAIN].Equals(true))

             {
                 int val=0;
                 if(int.TryParse(sFields[nCol], out val))
                 {
                    // The else branch is sufficient because min never exceeds max, so a value
                    // above max cannot also be below min.
                    if (val > naMax[nCol])
                    {
                       naMax[nCol] = val;
                    }
                    else
                    if (val < naMin[nCol])
                    {
                       naMin[nCol] = val;
                    }
                 }
             }
          }        
        return bOk;
      }

      /// <summary>
      /// Inclusive test against the stored bounds; a value that does not parse as an int counts as
      /// inside the domain. With min -3 and max 70, "70" gives true, "71" gives false and "x" gives
      /// true. Columns without the domain flag keep both bounds at 0, so 0 is the only number they
      /// accept. An nCol outside 0 to 53 throws.
      /// </summary>
      public bool IsValueInDomain(int nCol, String sValue)
      { 
          bool bOk = true;
          int val = 0;
          if (int.TryParse(sValue, out val))
          {
             bOk = val >= naMin[nCol] && val <= naMax[nCol];
          }
        return bOk;
      }

  }
}
