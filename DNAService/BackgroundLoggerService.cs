/*
 * Overrides the logger's target folder with a fixed Logs path under the machine-wide common
 * application data directory.
 */
using System;
using Ralmefen.DNA.Common.Interfaces;
using DNA.WPF.Common;

namespace DNAService
{
    public class BackgroundLoggerService : LoggerService
    {
        public override string DirectoryPath
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ralmefen Security\Logs");
            }
        }
    }
}
