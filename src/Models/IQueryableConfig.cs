/*
 * Contract: build a device query command, then parse its response.
 */
namespace LanmeLia.Models
{
    public interface IQueryableConfig
    {
        string GetQueryCommand();
        void ParseResponse(string deviceResponse);
    }
}
