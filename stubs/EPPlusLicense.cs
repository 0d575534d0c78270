// Stand-in for EPPlus 8's OfficeOpenXml.EPPlusLicense. The served EPPlus 4.5.3.3 (LGPL) needs no
// licence setting, so this only records the name it is given.
namespace OfficeOpenXml
{
    public class EPPlusLicense
    {
        public string? NonCommercialPersonalName { get; private set; }

        public void SetNonCommercialPersonal(string name)
        {
            NonCommercialPersonalName = name;
        }
    }
}
