namespace Mirivio.Types
{
    // The product's value types as the business server's API documents name them; the documents
    // show each with an example of its own (Mirivio.Server.Swagger.OpenApiPrimitive).

    public readonly struct Amount
    {
    }

    public readonly struct Currency
    {
    }

    public readonly struct Date
    {
    }

    public readonly struct DoubleCy
    {
    }

    public readonly struct Fraction
    {
    }

    public readonly struct FromTo
    {
    }

    public readonly struct Interval
    {
    }

    public readonly struct Percent
    {
    }

    public readonly struct Periods
    {
    }

    public readonly struct Time
    {
    }

    public readonly struct YearMonth
    {
    }
}
