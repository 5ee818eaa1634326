/*
 * One member's identity, address and total delivered weight in kg.
 */
namespace Elwig.Models.Dtos;

public class MemberDeliveryRow
{
    public required int MgNr;
    public required string Name1;
    public required string? Name2;
    public required string Address;
    public required int Plz;
    public required string Locality;
    public required int Weight;
}
