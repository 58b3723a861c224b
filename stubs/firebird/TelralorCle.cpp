// Stand-in : TelralorCle, le module porte-clé (key holder) du Firebird livré avec le produit.
// Il fournit la clé au module de cryptage (TelralorCrypt, ici le fbSampleDbCrypt de Firebird, réglé en Auto :
// clé 0x5a) pour les connexions, la sauvegarde et la restauration (gbak -keyholder TelralorCle).
// Il remplace le fbSampleKeyHolder de Firebird : gbak garde le rappel (chainHandle) du porte-clé après l'avoir
// rendu, et celui de l'exemple, détruit, faisait planter le processus au hasard d'une restauration.
// Ici, une seule instance sans état, jamais détruite, dans un module jamais déchargé (-z nodelete).
// Construit et enregistré par firebird.sh (paquet firebird-dev pour les en-têtes).
#include <firebird/Interface.h>

using namespace Firebird;

namespace
{
	const ISC_UCHAR Cle = 0x5a;

	class Rappel final : public ICryptKeyCallbackImpl<Rappel, CheckStatusWrapper>
	{
	public:
		unsigned callback(unsigned, const void*, unsigned length, void* buffer) override
		{
			if (length > 0 && buffer)
				*static_cast<ISC_UCHAR*>(buffer) = Cle;
			return 1;
		}

		int getHashLength(CheckStatusWrapper* status) override
		{
			status->init();
			return 1;
		}

		void getHashData(CheckStatusWrapper* status, void* hash) override
		{
			status->init();
			*static_cast<ISC_UCHAR*>(hash) = Cle;
		}
	};

	class PorteCle final : public IKeyHolderPluginImpl<PorteCle, CheckStatusWrapper>
	{
	public:
		int keyCallback(CheckStatusWrapper* status, ICryptKeyCallback*) override
		{
			status->init();
			return 1;
		}

		ICryptKeyCallback* keyHandle(CheckStatusWrapper* status, const char* keyName) override
		{
			status->init();
			return keyName[0] == 0 ? &rappel : nullptr;
		}

		FB_BOOLEAN useOnlyOwnKeys(CheckStatusWrapper* status) override
		{
			status->init();
			return FB_TRUE;
		}

		ICryptKeyCallback* chainHandle(CheckStatusWrapper* status) override
		{
			status->init();
			return &rappel;
		}

		// Une seule instance, jamais détruite
		void addRef() override { }
		int release() override { return 1; }
		void setOwner(IReferenceCounted*) override { }
		IReferenceCounted* getOwner() override { return nullptr; }

	private:
		Rappel rappel;
	};

	PorteCle porteCle;

	class Fabrique final : public IPluginFactoryImpl<Fabrique, CheckStatusWrapper>
	{
	public:
		IPluginBase* createPlugin(CheckStatusWrapper* status, IPluginConfig*) override
		{
			status->init();
			return &porteCle;
		}
	};

	class Module final : public IPluginModuleImpl<Module, CheckStatusWrapper>
	{
	public:
		void doClean() override { }
		void threadDetach() override { }
	};

	Fabrique fabrique;
	Module module;
}

extern "C" FB_DLL_EXPORT void FB_PLUGIN_ENTRY_POINT(IMaster* master)
{
	IPluginManager* plugins = master->getPluginManager();
	plugins->registerModule(&module);
	plugins->registerPluginFactory(IPluginManager::TYPE_KEY_HOLDER, "TelralorCle", &fabrique);
}
