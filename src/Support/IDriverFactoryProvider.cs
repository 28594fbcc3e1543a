/*
 * Exposes a printer's driver factory as IDriverFactory<IDriver>, which covariance lets any
 * concrete factory fill, and records print job failure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrineRex.BOCA;
using uniffi.printcore;

namespace BrineRex.Support;

public interface IDriverFactoryProvider
{
	IDriverFactory<IDriver> DriverFactory { get; }
}

public interface IPrintJobInfo
{
    public bool Failed { get; set; }

    public string? FailedReason { get; set; }
}
