using System;
using System.Linq;
using System.Runtime.Serialization;

namespace TellaTia
{
    /// <summary>Lets a BinaryFormatter read a profile file only as the types it is saved with.</summary>
    class ProfileBinder : SerializationBinder
    {
        readonly Type[] allowed;

        public ProfileBinder(params Type[] allowed)
        {
            this.allowed = allowed;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type t = Type.GetType(typeName + ", " + assemblyName);
            if (!allowed.Contains(t))
                throw new SerializationException("Unexpected type in the file: " + typeName);
            return t;
        }
    }
}
