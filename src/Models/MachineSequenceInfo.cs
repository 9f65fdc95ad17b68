/*
 * Immutable three-string record; two instances are equal when all three strings match.
 */
namespace ZalnoTo.UI.Models;

public sealed record MachineSequenceInfo(
    string MachineName,
    string ProductModel,
    string SaleArea
);
