// Stand-in: the licence tier of the product's business layer (Mirivio.Business.Licence), the enum
// alone; this repository makes and checks no licence.
namespace Mirivio.Business.Licence
{
    public enum Kolor
    {
        Empty,
        Silver,
        Gold,
        Platinum
    }
}
