/*
 * Each class is one fixed sample value. The object classes fill their own property entries in the
 * constructor, and the string classes pass a single literal to the OpenApiString constructor, so a
 * new instance is a finished example with nothing left to set. The classes share no state, and
 * every instance builds its own entries.
 */
using Microsoft.OpenApi.Any;

namespace Mirivio.Server.Swagger.OpenApiPrimitive
{
    // The examples that the API documents show for the product's value types (Mirivio.Types).

    internal sealed class OpenApiAmount : OpenApiObject
    {
        public OpenApiAmount()
        {
            Add("Value", new OpenApiDouble(1234.56));
            Add("Currency", new OpenApiString("PLN"));
        }
    }

    internal sealed class OpenApiCurrency : OpenApiObject
    {
        public OpenApiCurrency()
        {
            Add("Code", new OpenApiString("PLN"));
        }
    }

    /// <summary>
    /// A date example is a bare string in year-month-day form, not an object with parts.
    /// </summary>
    internal sealed class OpenApiDateEx : OpenApiString
    {
        public OpenApiDateEx()
            : base("2024-03-31")
        {
        }
    }

    internal sealed class OpenApiDoubleCy : OpenApiObject
    {
        public OpenApiDoubleCy()
        {
            Add("Value", new OpenApiDouble(1234.56));
            Add("ValueCy", new OpenApiDouble(287.12));
            Add("Currency", new OpenApiString("EUR"));
        }
    }

    /// <summary>
    /// One quarter, as the integer numerator 1 over the integer denominator 4.
    /// </summary>
    internal sealed class OpenApiFraction : OpenApiObject
    {
        public OpenApiFraction()
        {
            Add("Numerator", new OpenApiInteger(1));
            Add("Denominator", new OpenApiInteger(4));
        }
    }

    internal sealed class OpenApiFromTo : OpenApiObject
    {
        public OpenApiFromTo()
        {
            Add("From", new OpenApiString("2024-01-01"));
            Add("To", new OpenApiString("2024-12-31"));
        }
    }

    internal sealed class OpenApiInterval : OpenApiObject
    {
        public OpenApiInterval()
        {
            Add("Value", new OpenApiInteger(2));
            Add("Unit", new OpenApiString("Month"));
        }
    }

    /// <summary>
    /// The percent is text carrying its sign, 23%, rather than a number such as 0.23 or 23.
    /// </summary>
    internal sealed class OpenApiPercent : OpenApiString
    {
        public OpenApiPercent()
            : base("23%")
        {
        }
    }

    /// <summary>
    /// Unlike OpenApiFromTo, the bounds here are year-month strings with no day, and unlike
    /// OpenApiYearMonth they are not split into integers.
    /// </summary>
    internal sealed class OpenApiPeriods : OpenApiObject
    {
        public OpenApiPeriods()
        {
            Add("From", new OpenApiString("2024-01"));
            Add("To", new OpenApiString("2024-03"));
        }
    }

    internal sealed class OpenApiTime : OpenApiString
    {
        public OpenApiTime()
            : base("12:30:00")
        {
        }
    }

    internal sealed class OpenApiYearMonth : OpenApiObject
    {
        public OpenApiYearMonth()
        {
            Add("Year", new OpenApiInteger(2024));
            Add("Month", new OpenApiInteger(3));
        }
    }
}
