namespace ZalnoTo.UI.Models;

/// <summary>
/// How a model's region change is carried out. None means the model has no region edit; the other
/// three all patch the country code, and the later ones add further region work for that family.
/// </summary>
public enum RegionConvertStrategy
{
    None,
    CountryCodeOnly,
    VendorBootPatch,
    Efisp
}
