// Roles is the name the controllers use for the role names of Services.Interfaces.JwtRole.
global using Roles = Zenratec.Hdp.Timeback.Services.Interfaces.JwtRole;
