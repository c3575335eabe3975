namespace VALVIVO2._0;

public class apiLoginData
{
    public string token { get; set; }
    public apiLoginData() { }
}

/// <summary>
/// Shape of the login response; the token sits inside data, which may be null.
/// </summary>
public class apiLogin
{
    public int id { get; set; }
    public string msg { get; set; }
    public apiLoginData data { get; set; }
    public apiLogin() { }
}

/// <summary>
/// One application of the dealer group's software list; sort_order arrives as a string.
/// </summary>
public class appByGroupApiResponse
{
    public string name { get; set; }
    public string version { get; set; }
    public string version_command { get; set; }
    public string url { get; set; }
    public string install_sequence { get; set; }
    public string md5Conversion { get; set; }
    public string sort_order { get; set; }
    public appByGroupApiResponse() { }
}
