// The success line of the probe: {"code":"OK","result":{...}}. The lowercase names are the JSON keys,
// the same "code" key as the failure line {"code":"DEVICE_ID_UNAVAILABLE"}.
internal class ProbeResult<T>
{
    public string code;
    public T result;

    public ProbeResult(T result)
    {
        this.code = "OK";
        this.result = result;
    }
}
