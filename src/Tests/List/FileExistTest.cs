/*
 * Checks whether a file exists at the path given by the "Path" parameter and compares that with
 * the boolean "OK" parameter, so the test passes when the actual existence matches the expected
 * one. CheckParams is meant to run first: it requires exactly these two parameters and an "OK"
 * value that parses as a bool. DoSlave relies on this because it uses Single and bool.Parse, which
 * throw on a missing, duplicated or unparsable parameter. The result carries two entries, the raw
 * path and a message naming the actual state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EVVOLOR.Base;
using EVVOLOR.Base.Extensions;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Tests.List
{
    [Serializable]
    public class FileExistTest : BaseTest
    {
        #region .ctor

        public FileExistTest(TestParameterCollection parameters)
            : base(parameters)
        {
        }

        #endregion .ctor

        #region BaseTest Members

        public override string TestType
        {
            get
            {
                return "FileExist";
            }
        }

        public override int StartProgressPercent
        {
            get
            {
                return 50;
            }
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            var _result = new TestResult() { StartDate = DateTime.Now };
            // Names are matched case-insensitively by upper-casing both sides, and Single throws
            // unless exactly one parameter matches.
            var _pathParameter = Parameters
                .Where(x => x.Name.ToUpper() == "Path".ToUpper())
                .Single();
            var _path = _pathParameter.Value.GetFilePath();
            var _ok = bool.Parse(
                Parameters
                .Where(x => x.Name.ToUpper() == "Ok".ToUpper())
                .Single()
                .Value);

            // For example, if the file is present and OK is "false", this is false and the test
            // fails.
            var _asExpected = File.Exists(_path) == _ok;
            _result.TestStatus = _asExpected ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
            // The message first assumes the opposite of the expectation and is replaced when the
            // expectation holds, so it always states what was actually found: a file expected but
            // missing gives NotFound, and a file not expected but present gives Found.
            var _message = "";
            if (_ok)
            {
                _message = string.Format(Resources.TestResult_FileExists_NotFound, _path);
            }
            else
            {
                _message = string.Format(Resources.TestResult_FileExists_Found, _path);
            }
            if (_asExpected)
            {
                if (_ok)
                {
                    _message = string.Format(Resources.TestResult_FileExists_Found, _path);
                }
                else
                {
                    _message = string.Format(Resources.TestResult_FileExists_NotFound, _path);
                }
            }
            _result.EndDate = DateTime.Now;
            // The path entry carries status None, and only the "OK" entry below carries the
            // verdict.
            _result.ParamsResult.Add(new TestParamsResult(_pathParameter.Name) { StartDate = _result.StartDate, EndDate = _result.EndDate, TestStatus = TestStatusEnum.None, Value = _pathParameter.Value });
            _result.ParamsResult.Add(new TestParamsResult("OK") { StartDate = _result.StartDate, EndDate = _result.EndDate, TestStatus = _asExpected ? TestStatusEnum.Successfull : TestStatusEnum.Failed, Value = _message });
            return _result;
        }

        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            var _list = base.CheckParams(parameters);
            // The count must be exactly 2, so an extra parameter is rejected even when both
            // required names are present.
            if ((parameters == null) ||
                (parameters.Count != 2) ||
                (!parameters.Any(p => p.Name.ToUpper() == "Path".ToUpper())) ||
                (!parameters.Any(p => p.Name.ToUpper() == "OK".ToUpper())))
            {
                _list.Add(string.Format(Resources.Error_CommandWrongParams, TestType, "Path,OK"));
            }
            else
            {
                bool _checkFile;
                // TryParse turns a bad "Ok" value into an error message here, where DoSlave's
                // bool.Parse would throw instead.
                if (!bool.TryParse(
                        parameters
                        .Where(x => x.Name.ToUpper() == "Ok".ToUpper())
                        .Single()
                        .Value,
                    out _checkFile))
                {
                    _list.Add(string.Format(Resources.Error_CantParseParameterFromCommand, "Ok", TestType));
                }
            }
            return _list;
        }

        #endregion BaseTest Members
    }
}
