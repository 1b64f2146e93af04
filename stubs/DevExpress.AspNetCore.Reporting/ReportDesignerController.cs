// Stand-in for DevExpress.AspNetCore.Reporting.ReportDesigner.ReportDesignerController, the report
// designer's controller of a reporting package that this repository does not hold. The WebApi (007)
// uses only its assembly, which it removes from its MVC application parts; the class is empty.
using Microsoft.AspNetCore.Mvc;

namespace DevExpress.AspNetCore.Reporting.ReportDesigner
{
    public class ReportDesignerController : Controller
    {
    }
}
