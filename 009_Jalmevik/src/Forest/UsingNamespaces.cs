// Namespaces that the ExData_Function pieces only name in their using lines; nothing is used
// from them.
namespace Velvovio.Reflection { }
namespace Jalmevik.Net { }
namespace Welteza.Jalmevik.Function { }
