using System.Drawing.Drawing2D;
using System.Media;

namespace SelroVel;

/// Phases de l'animation : préparation → envoi → terminé | erreur.
public enum PhaseAnimation { Preparation, Envoi, Termine, Erreur }
