/*
 * Builds S7PlcCtrl subclasses through the service provider: plcName is passed explicitly, and the
 * remaining constructor arguments, such as the options monitor and logger, are resolved from
 * dependency injection.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace CalbeTia.Snap7.Options
{
    public class S7PlcCtrlFactory
    {
        private readonly IServiceProvider _sp;

        public S7PlcCtrlFactory(IServiceProvider sp)
        {
             _sp = sp ?? throw new ArgumentNullException(nameof(sp));
        }


        public TCtrl CreateS7PlcCtrl<TCtrl>(string plcName) where TCtrl : S7PlcCtrl
        {
            return ActivatorUtilities.CreateInstance<TCtrl>(_sp, plcName);
        }
    }

}
