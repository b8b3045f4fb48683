/*
 * Names Visual C++ redistributable runtime packages by release and by x86 or x64 build, with the
 * last pair covering 2015 to 2019.
 */
namespace launcherUpdate
{
    public enum RedistributablePackageVersion
    {
        VC2005x86,
        VC2005x64,
        VC2008x86,
        VC2008x64,
        VC2010x86,
        VC2010x64,
        VC2012x86,
        VC2012x64,
        VC2013x86,
        VC2013x64,
        VC2015x86,
        VC2015x64,
        VC2017x86,
        VC2017x64,
        VC2015to2019x86,
        VC2015to2019x64
    }
}
