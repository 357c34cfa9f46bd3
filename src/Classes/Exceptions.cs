using System;

namespace BriveVo.Classes
{
    /// <summary>
    /// Usada quando não tem mais memória, em processos onde o que pode ser pausado(Um arquivo por ex.) é pausado
    /// </summary>
    public class SemMemoriaCustomException : Exception
    {
        /// <summary>
        /// The standard three constructors, so it can be thrown with or without a message and an
        /// inner exception.
        /// </summary>
        public SemMemoriaCustomException()
        {
        }

        public SemMemoriaCustomException(string message) : base(message)
        {
        }

        public SemMemoriaCustomException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Usada quando fez muitas tentativas e tem que para
    /// </summary>
    public class MuitasTentativasCustomException : Exception
    {
        /// <summary>
        /// Same three constructors as above.
        /// </summary>
        public MuitasTentativasCustomException()
        {
        }

        public MuitasTentativasCustomException(string message) : base(message)
        {
        }

        public MuitasTentativasCustomException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
