using System;

namespace NPapgen.Evmetix.Common
{
    public class GapatException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GapatException"/> class with a specified error code.
        /// </summary>
        /// <param name="errorCode">The <see cref="GAPAT_ERROR"/></param>
        public GapatException(GAPAT_ERROR errorCode):base("An exception "+errorCode+" occured during execution.", new Exception(GetDescription(errorCode)))
        {
            this.HResult = (short)errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GapatException"/> class with a specified error code.
        /// </summary>
        /// <param name="errorCode">The <see cref="GAPAT_ERROR"/></param>
        /// <param name="additionalInfo">The additional information</param>
        public GapatException(GAPAT_ERROR errorCode, string additionalInfo)
            : base("An exception " + errorCode + " occured during execution." + additionalInfo, new Exception(GetDescription(errorCode)))
        {
            this.HResult = (short)errorCode;
        }

        /// <summary>
        /// Raise gapat exception if result is less then zero
        /// </summary>
        /// <param name="result">
        /// function returned code
        /// </param>
        public static void RaiseIfResultLessThenZero(int result)
        {
            if (result < 0)
                throw new GapatException(GetGapatError(result));
        }

        internal static GAPAT_ERROR GetGapatError(int errorCode)
        {
            GAPAT_ERROR err = GAPAT_ERROR.UNSPEC_ERROR;
            try
            {
                err = (GAPAT_ERROR)Enum.ToObject(typeof(GAPAT_ERROR), errorCode);

            }
            catch (Exception)
            { }
            return err;
        }
        private static string GetDescription(Enum en)
        {
            System.Type type = en.GetType();

            System.Reflection.MemberInfo[] memInfo = type.GetMember(en.ToString());

            if (memInfo != null && memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

                if (attrs != null && attrs.Length > 0)
                    return ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
            }

            return en.ToString();
        }
    }

    public class NoMorePatternInBookException : GapatException
    {
        public NoMorePatternInBookException()
            : base( GAPAT_ERROR.OUT_OF_PAGES_BOOK )
        {
            
        }

    }
}
