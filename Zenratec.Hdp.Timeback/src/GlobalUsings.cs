global using Zenratec.Hdp.Timeback.Exceptions;
global using Zenratec.Hdp.Timeback.Globals;
