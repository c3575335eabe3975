/*
 * Holds dealer and per-application version data; appInfo is built from a name and its current
 * version, with the available version filled in later, and appInfoList exposes one static list
 * shared across the program.
 */
using Newtonsoft.Json.Schema;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace VALVIVO2._0;

public class dealerInfo {
    public int id { get; set; }
    public string dealer { get; set; }
    public int dealerGroup_id { get; set; }    
    
    public dealerInfo() {}
}

public class appInfo {
    public string appName { get; set; }
    public string appCurrentVersion { get; set; }
    public string appAvailableVersion { get; set; }

    public appInfo(string appName, string appCurrentVersion){
        this.appName = appName;
        this.appCurrentVersion = appCurrentVersion;
    }
}

static class appInfoList {
    public static List<appInfo> vectorInfo = new List<appInfo>();
}
