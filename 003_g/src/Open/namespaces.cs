// Namespaces that 003's files import but that hold nothing the files use; declared here so the
// using lines resolve. Open.Usual is declared too: the data layer may add a type to it, which a
// second declaration of the namespace does not clash with.
namespace Open.Data { }
namespace Open.Usual { }
namespace Open.Coder { }
namespace Open.Object { }
namespace Open.Text { }
