/*
 * Declares offer kinds and the three answers an update prompt yields.
 */
namespace ACSetupWizard;


public enum OfferKind { Update, Switch }
public enum UpdateAnswer { Play, Skip, Update }
