// Stand-in for InABox.Core's entity model (the InABox package is not served): the marker types
// the Weave.AI tools test against; a host's entity and link classes derive from them.
namespace InABox.Core;

public interface IRemotable { }

public interface IEnclosedEntity { }

public interface IEntityLink<T> where T : Entity { }

public abstract class Entity { }
