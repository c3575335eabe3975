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
