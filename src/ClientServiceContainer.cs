/*
 * Builds a Castle Windsor container of socket service implementations found by reflection. It
 * turns a JSON argument array from an incoming package into a reflective method call on a resolved
 * service. The constructor runs Init, which scans the service assembly (or the executing assembly
 * when none is given) and registers each class with a transient lifestyle under its interfaces
 * that extend ISocketServiceBase. The array holds the interface name, the method name and then the
 * positional arguments. Interface names are resolved against the middleware assembly, so that
 * assembly must hold the same interface types the implementations were registered under. Replies
 * are JSON text or strings tagged "[ERR:]", "[MSG:]" or "[CR_NULL]".
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalviNo.SocketBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JalviNo.SocketClient
{
    public class ClientServiceContainer
    {
        /// <summary>
        /// Created in Init before any registration; both GetService overloads resolve through it.
        /// </summary>
        private WindsorContainer windsor;        
        private bool isDebug = false;
        
        public ClientServiceContainer(Assembly serviceAssembly, Assembly middlewareAssembly)
        {
            ServiceAssembly = serviceAssembly;
            MiddlewareAssembly = middlewareAssembly;

            Init();
        }

        private Assembly ServiceAssembly { get; set; }
        private Assembly MiddlewareAssembly { get; set; }
        
        private void Init()
        {
            SocketLogger.Info("助手Socket服务注册");
            windsor = new WindsorContainer();
            if (ServiceAssembly == null)
                ServiceAssembly = Assembly.GetExecutingAssembly();

            try
            {
                // If GetTypes throws, the outer catch logs the assembly and the container stays
                // empty but usable.
                Type[] services = ServiceAssembly.GetTypes();
                foreach (Type serv in services)
                {
                    var interfaces = serv.GetInterfaces();
                    // GetInterfaces includes inherited interfaces, so a class implementing IFoo
                    // where IFoo extends ISocketServiceBase passes this test.
                    if (interfaces.Contains(typeof(ISocketServiceBase)))
                    {
                        foreach (var ser in interfaces)
                        {
                            // Only interfaces that themselves derive from ISocketServiceBase
                            // become service keys; for the IFoo example, IFoo maps to the class.
                            if (ser.GetInterfaces().Contains(typeof(ISocketServiceBase)))
                            {
                                SocketLogger.Info("找到Socket接口：" + ser.FullName);
                                try
                                {
                                    if (ser != typeof(ISocketServiceBase))
                                    {
                                        // A failed registration is logged for that interface only,
                                        // and the scan goes on to the rest.
                                        windsor.Register(
                                                Component.For(ser)
                                                           .ImplementedBy(serv)
                                                           .LifestyleTransient()
                                                );
                                        SocketLogger.Info("注册Socket服务成功：" + ser.FullName);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SocketLogger.Info("注册Socket服务失败：" + ser.FullName);
                                    SocketLogger.Info(ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SocketLogger.Info("Socket服务初始化失败：" + ServiceAssembly.FullName);
            }
        }

        public T GetService<T>()
        {
            // Resolution failures surface as Windsor's own exception, not ClientServcieException.
            return windsor.Resolve<T>();
        }

        public object GetService(string interfaceName)
        {
            if (string.IsNullOrEmpty(interfaceName))
            {
                throw new ClientServcieException("传入的接口为空!");
            }

            // Bare names get the assembly's simple name prefixed: with an assembly named
            // Foo.Contracts, "IOrderService" becomes "Foo.Contracts.IOrderService", while
            // "Foo.Contracts.IOrderService" is kept as is.
            var middlewareName = MiddlewareAssembly.GetName().Name;
            if (!interfaceName.StartsWith(middlewareName))
            {
                interfaceName = middlewareName + "." + interfaceName;
            }

            // Assembly.GetType with one argument returns null for an unknown name, which leads to
            // the final throw.
            var type = MiddlewareAssembly.GetType(interfaceName);
            if (type != null)
            {
                var service = windsor.Resolve(type);
                if (service == null)
                {
                    throw new ClientServcieException($"‘{interfaceName}’接口未能在IOC容器中找到对应实现!");
                }
                else
                {
                    return service;
                }
            }
            throw new ClientServcieException($"未能找到‘{interfaceName}’对应接口!");
        }

        public string GetServiceResult(CommonPackageInfo request)
        {
            var data = request.Data;

            // Data is expected to be a JSON array such as ["IOrderService","GetOrder",42].
            var pars = JsonConvert.DeserializeObject<List<JToken>>(data);

            return GetServiceResult(pars);
        }

        public string GetServiceResult(List<JToken> pars)
        {
            // The first two tokens name the interface and method; anything shorter cannot be
            // dispatched.
            if (pars.Count < 2)
                return "[ERR]参数错误，缺少关键参数";

            var interfaceName = pars[0].Value<string>();
            var actionName = pars[1].Value<string>();

            object service = null;

            try
            {
                service = GetService(interfaceName);
            }
            catch (Exception ex)
            {
                SocketLogger.Info("线上调用接口" + interfaceName + " " + actionName + "失败：未获取到对应接口");
                // Any failure from GetService, whether an empty name, an unknown interface or a
                // Windsor error, becomes an "[ERR:]" reply carrying its message.
                return $"[ERR:]{ex.Message}";
            }

            if (service != null)
            {
                MethodInfo method = null;

                try
                {
                    // GetMethod throws AmbiguousMatchException for overloaded names; that is
                    // logged and reported as a missing method.
                    method = service.GetType().GetMethod(actionName);
                }
                catch (Exception ex)
                {
                    SocketLogger.Info(ex.Message);
                }

                if (method == null)
                {
                    SocketLogger.Info("线上调用接口" + interfaceName + " " + actionName + "失败：未获取到对应方法");
                    return $"[ERR:]未能在接口{interfaceName}总找到对应的方法{actionName}";
                }

                object result = null;
                try
                {
                    var parlist = new List<object>();
                    var ps = method.GetParameters();

                    if (ps != null)
                    {
                        if (ps.Length != 0)
                        {
                            // A method with 2 parameters needs at least 4 tokens; tokens beyond
                            // the parameter count are ignored.
                            if (ps.Length > (pars.Count - 2))
                            {
                                return $"[ERR:]线上传递参数数量不够";
                            }

                            for (int i = 0; i < ps.Length; i++)
                            {
                                // Index i + 2 skips the interface and method tokens; Json.NET
                                // converts each token to the declared parameter type, and a failed
                                // conversion lands in the general catch.
                                parlist.Add(pars[i + 2].ToObject(ps[i].ParameterType));
                            }
                        }
                    }

                    // DoNotWrapExceptions lets an exception thrown inside the service method
                    // arrive unwrapped, so a ClientBusinessException reaches its own catch instead
                    // of arriving as TargetInvocationException.
                    result = method.Invoke(service, BindingFlags.DoNotWrapExceptions, null, parlist.ToArray(), null);
                    // Void methods also return null here, so they reply "[CR_NULL]" and record no
                    // success statistic.
                    if (result == null) return "[CR_NULL]";

                    // Success counts are keyed by the implementation class name, while the failure
                    // counts below use the interface name as received.
                    var apiCont = service.GetType().Name;
                    var apiAction = method.Name;

                    LocalFileStatisticsMgr.SaveAPILog(apiCont, apiAction);

                    return JsonConvert.SerializeObject(result);
                }
                catch (ClientBusinessException cbEx)
                {
                    SocketLogger.Info("[MSG:]线上调用接口" + interfaceName + " " + actionName + "失败 错误信息：" + cbEx.Message);
                    LocalFileStatisticsMgr.SaveAPILog(interfaceName, actionName, true);
                    return $"[MSG:]{cbEx.Message}";
                }
                catch (Exception ex)
                {
                    SocketLogger.Info("[ERR:]线上调用接口" + interfaceName + " " + actionName + "失败 错误信息：" + ex.Message);
                    LocalFileStatisticsMgr.SaveAPILog(interfaceName, actionName, true);
                    return $"[ERR:]{ex.Message}";
                }
            }
            return "[ERR:]获取客户端服务器失败";
        }

        public bool CheckServerOnline()
        {
            // Returns true unconditionally.
            return true;
        }
    }
}
