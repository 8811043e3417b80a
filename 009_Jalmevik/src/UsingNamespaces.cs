// Namespaces that Puma's files (Server, actions, OnlinePay) only name in their using lines;
// nothing is used from them.
namespace Jalmevik.Common { }
namespace Jalmevik.Forest.nw_json { }
namespace Jalmevik.Forest.n_BusiType { }
namespace Jalmevik.Forest.n_Pos { }
namespace Jalmevik.Forest.n_RetailBusi { }
namespace Jalmevik.Forest.n_Syscertificate { }
namespace Jalmevik.HisRead.Service.Client { }
namespace Jalmevik.ServerController.Clients { }
namespace Jalmevik.Web.DW { }
namespace Open.ServiceFactory { }
namespace Velvovio.Core.Windows { }
namespace Velvovio.Forest { }
namespace Velvovio.Service { }
namespace Velvovio.Windows { }
namespace g.http { }
namespace g.sale { }
namespace g.web { }
namespace n_db { }
namespace app { }
namespace Jalmevik.Net { }
