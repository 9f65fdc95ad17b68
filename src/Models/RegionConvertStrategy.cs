namespace ZalnoTo.UI.Models;

/// <summary>
/// How a model's region change is carried out. None means the model has no region edit; the other
/// three are handled alike: the EDL flash patches the country code in the model's country partition.
/// </summary>
public enum RegionConvertStrategy
{
    None,
    CountryCodeOnly,
    VendorBootPatch,
    Efisp
}
