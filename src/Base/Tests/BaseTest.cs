using System;
using System.Collections.Generic;
using System.Linq;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Properties;

namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// Base class for all tests. It holds the parameters, raises the progress and log events, and
    /// provides the shared parameter checks.
    /// </summary>
    [Serializable]
    public abstract class BaseTest : IDisposable
    {
        public abstract string TestType { get; }
        /// <summary>
        /// Zavola externí mekanismus aplikace testovaciho pro spusteni daneho testu
        /// Musi se dopsat, dle konkretni implementace
        /// </summary>
        public abstract TestResult DoSlave(TestArgument arg);

        protected BaseTest(TestParameterCollection parameters)
        {
            Parameters = parameters;
        }

        /// <summary>
        /// Parametry pro Test
        /// </summary>
        public TestParameterCollection Parameters { get; set; }

        /// <summary>
        /// By default a test does nothing on the master side.
        /// </summary>
        public virtual void DoMaster(EVVOLORContext context, TestArgument arg)
        {
        }

        /// <summary>
        /// event zpravujici pokrok aktualniho testu
        /// </summary>
        public event EventHandler<ProgressPercentEventArgs> OnChangeProgressPercent;

        /// <summary>
        /// Vyvola event pro pokrok testu
        /// </summary>
        public virtual void ChangeProgressPercent(int progressPercent)
        {
            // Raised on the caller's thread. Nothing happens when there are no subscribers.
            OnChangeProgressPercent?.Invoke(this, new ProgressPercentEventArgs(progressPercent));
        }

        /// <summary>
        /// Vyvola event pridani logu pro log testu
        /// </summary>
        public virtual void AddLog(string message)
        {
            // Empty or null messages are dropped, and no event is raised for them.
            if (!string.IsNullOrEmpty(message))
            {
                OnAddLog?.Invoke(this, new AddLogEventArgs(message));
            }
        }

        /// <summary>
        /// event zpravujici pridani logu
        /// </summary>
        public event EventHandler<AddLogEventArgs> OnAddLog;

        /// <summary>
        /// procentualni vyjadreni, kde se nachazi slave inicializace testu
        /// </summary>
        public virtual int StartProgressPercent
        {
            get { return 0; }
        }

        public virtual int Timeout
        {
            // 23 seconds, in milliseconds.
            get { return 23*1000; }
        }

        /// <summary>
        /// Metoda sloužící k validaci parametru testu. 
        /// </summary>
        /// <returns>Seznam chyb validace</returns>
        public virtual List<string> CheckParams(TestParameterCollection parameters)
        {
            List<string> overralErrors = new List<string>();

            // A null collection produces no errors here. Derived tests decide whether it is
            // allowed.
            if (parameters != null)
            {
                if (parameters.Any(rr => string.IsNullOrEmpty(rr.Name)))
                {
                    overralErrors.Add(Resources.Error_CommandParameterNameRequired + TestType.ToString());
                }
            }

            return overralErrors;
        }

        /// <summary>
        /// SingleOrDefault throws when two parameters share a name, ignoring case and surrounding
        /// spaces. The throw stops the loop, so only the first duplicate name found is reported.
        /// </summary>
        protected void ChecksDuplicates(List<string> allowedParameters, List<string> errors, string testType)
        {
            if (allowedParameters == null)
            {
                return;
            }

            var currParamName = "";
            try
            {
                foreach (var allowedParam in allowedParameters)
                {
                    currParamName = allowedParam.Trim().ToUpper();
                    var param = Parameters.Where(x => x.Name?.Trim().ToUpper() == currParamName).SingleOrDefault();
                }

            }
            catch
	        {
                string currentError = string.Format(Resources.Error_DuplicateParameter, testType, currParamName);
                errors?.Add(currentError);
	        }
        }

        protected void ChecksAllowedParameters(List<string> allowedParameters, List<string> errors)
        {
            foreach (var parameter in Parameters)
            {
                // The name is trimmed and compared without regard to case. Each parameter that is
                // not allowed adds its own error.
                var currParamName = parameter.Name?.Trim().ToUpper();
                string param = allowedParameters.Where(x => x.ToUpper() == currParamName).FirstOrDefault();
                if (param == null)
                {
                    string currentError = string.Format(Resources.Error_CommandContainsNotAllowedParameter, TestType, parameter.Name);
                    errors?.Add(currentError);
                }
            }
        }

        /// <summary>
        /// Counts the parameters whose value is not blank. An error is added only when none of them
        /// has a value.
        /// </summary>
        protected void OneOrMoreParametersMustHaveValue(string allowedParameters, List<string> errors)
        {
            int paramsWithValue = 0;
            foreach (var param in Parameters)
            {
                if(!string.IsNullOrWhiteSpace(param.Value?.Trim()))
                {
                    paramsWithValue++;
                }
            }
            if (paramsWithValue == 0)
            {
                string currentError = string.Format(Resources.Error_ParameterMustProvideData, allowedParameters, TestType);
                errors?.Add(currentError);
            }
        }

        #region IDisposable

        /// <summary>
        /// Standard dispose pattern. Derived tests release their resources in Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

        }

        #endregion
    }
}
