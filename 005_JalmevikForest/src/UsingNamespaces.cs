// Namespaces that 005's files only name in their using lines; nothing is used from them.
namespace Maxshop.Forest { }
namespace cwber.Forest { }
namespace Maxpos.Forest { }
namespace ls.win32 { }
namespace Sybase.PowerBuilder { }
namespace Jalmevik.Net { }
namespace Jalmevik.Drawing { }
namespace Jalmevik.Sdk { }
namespace Jalmevik.Diagnostics { }
namespace Jalmevik.Extensibility { }
namespace Jalmevik.ExternalInterface { }
namespace Jalmevik.Business.Lib { }
namespace Jalmevik.Forest.Tom { }
namespace Jalmevik.Forest.Maxshop { }
namespace Jalmevik.Forest.Maxpos.TomObject { }
