// Namespaces that the ExData_Function pieces only name in their using lines; nothing is used
// from them.
namespace Velvovio.Reflection { }
namespace Jalmevik.Net { }
namespace Welteza.Jalmevik.Function { }
// ... and that the n_eShop adapters name so.
namespace Sybase.PowerBuilder { }
namespace Velvovio.Forest { }
