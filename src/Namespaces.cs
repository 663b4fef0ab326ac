// Namespaces that the library's files name in using lines only.
namespace CS.Base.Core { }
namespace CS.Base.Param { }
namespace CS.AI { }
namespace CS.AI.BRASARELHelper { }
