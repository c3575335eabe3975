/*
 * Plain data holders for dealers, application versions, MAC addresses, login responses and per-row
 * display state, with no logic beyond storing properties. MacAddressList and ApiLogin each wrap a
 * payload (a list of MacAddress, or an ApiLoginData token) beside a status or message field.
 * AppInfoList holds one static List<AppInfo> that any code in the assembly can read and change.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MelmeDex {
    //Classes for  management of data def here
    public class DealerInfo {
        public Int32 id {get ; set;}
        public string dealer {get ; set;}
        public Int32 dealerGroup_id {get ; set;}
        public DealerInfo() { }
    }
    
    public class AppInfo {
        public string appName {get ; set;}
        public string appCurrentVersion {get ; set;}
        public string appAvailableVersion {get ; set;}
        /// <summary>
        /// Only the name and current version are set here, so appAvailableVersion stays null until
        /// something assigns it.
        /// </summary>
        public AppInfo(string appName, string appCurrentVersion) {
            this.appName = appName;
            this.appCurrentVersion = appCurrentVersion;
        }
    }

    static class AppInfoList {
        /// <summary>
        /// The list starts empty, is shared by every caller, and is a plain List, so concurrent
        /// writers must coordinate themselves.
        /// </summary>
        public static List<AppInfo> vectorInfo = new List<AppInfo>();
    }

    public class MacAddress {
        public Int32 dealer_id{get ; set;}
        public string address {get ;set;}
        public MacAddress() { }
    }
    public class MacAddressList {
        public Int32 status { get ; set;}
        public List<MacAddress> data {get ; set;}
        public MacAddressList() { }
    }

    public class ApiLoginData {
        public string token {get ; set;}
        public ApiLoginData() { }
    }
    public class ApiLogin {
        public string msg { get ; set;}
        public ApiLoginData data {get ; set;}
        
        public ApiLogin() { }
    }

    public class CustomRowData {
        public string ApplicationName { get; set; }
        public string CurrentVersion { get; set; }
        public string AvailableVersion { get; set; }
        public double ProgressValue { get; set; }
        public bool IsDownloaded { get; set; }
        public bool IsInstalling { get; set; }
        public bool IsFailed { get; set; }
        public bool IsEvenRow { get; set; }
    }
}
