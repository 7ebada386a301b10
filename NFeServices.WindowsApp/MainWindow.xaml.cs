using System;
using System.Collections.Generic;
using System.Linq;  
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Security.Cryptography.X509Certificates;
using NFeServices.Application;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary> 
    public partial class MainWindow : Window
    {
        //ícone da bandeja
        private System.Windows.Forms.NotifyIcon m_notifyIcon;

        //estado gravado da janela
        private WindowState m_storedWindowState;

        //janela de acesso rápido
        private fastAccessWindow fwindow;

        //indica se o aviso da bandeja já foi exibido
        private bool isBaloonDisplayed;

        //indica se a aplicação está sendo encerrada
        internal bool isExiting;

        //indica se o evento de mensagens foi desligado
        private bool outputEventDetached;

        /// <summary>
        /// This is a parameterless delegate used to run work on a thread-pool thread through
        /// BeginInvoke.
        /// </summary>
        private delegate void gpd();

        /// <summary>
        ///  Construtor padrão da janela principal
        /// </summary>
        public MainWindow()
        {
            // Subscribing to STDout before any service starts makes sure startup messages reach
            // the log.
            InitializeComponent();
            //preenche a label de versão
            this.versionLabel.Content = UpdateServices.getConsoleVersion();
            
            //inscreve-se nos eventos de preenchimento do buffer de mensagens do sistema
            STDout.onWriteMessage += new STDout.onWriteMessageHandler(STDout_onWriteMessage);

            //prepara o aplicativo de fundo (notification thread)
            PrepareNotifyWindow();

            //carrega as configurações
            loadConfiguration();

            //inicia os serviços caso apenas não seja MODO DE CONFIGURAÇÃO
            if (!ConfigurationManager.isFirstTime)
            {
                //inicia os serviços
                StartApplication();
            }
        }


        /// <summary>
        /// Evento disparado no carregamento da janela principal. Abre a tela de configurações, caso seja o primeiro acesso do usuário ao sistema.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //caso seja o modo de configurações, abra a tela de configuração
            if (ConfigurationManager.isFirstTime)
            {
                //registra os contadores de performance
                registerPerformanceCounters();

                //abre a janela de configurações
                ConfigWindow cw = new ConfigWindow() { isFirsTime = true };

                //adiciona a inicialização dos serviços na hora em que a tela de configurações for fechada
                cw.Closed += (s, a) => { StartApplication(); };

                //imprime uma mensagem
                STDout.WriteMessage("preparando configurações do serviço...");

                //abre a janela em modo Dialog
                cw.ShowDialog();
            }
        }


        /// <summary>
        /// cria os contadores de performance do sistema
        /// </summary>
        private void registerPerformanceCounters()
        {
            //cria os contadores de performance. Isto só é necessário no primeiro acesso da aplicação
            try
            {
                //seta o nome da categoria de performance
                string perfCounterCategory = "DocFiscalServices - Contoso";

                //caso a categoria exista, apaga
                if (PerformanceCounterCategory.Exists(perfCounterCategory))
                {
                    //apaga a categoria de contadores
                    PerformanceCounterCategory.Delete(perfCounterCategory);
                }

                //imprime uma mensagem
                STDout.WriteMessage("registrando os contadores de performance do sistema");

                //cria novamente a categoria    
                CounterCreationDataCollection counterDataCollection = new CounterCreationDataCollection();

                //contadores de assinatura
                counterDataCollection.Add(createCounterData("Assinatura de documentos", "Quantidade de documentos XML em processo de assinatura", PerformanceCounterType.NumberOfItems64));
                // Counter names must be unique within the category, or Create throws and the
                // warning below is logged.
                counterDataCollection.Add(createCounterData("Envios SEFAZ", "Quantidade de documentos em processo de envio para o SEFAZ", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Falhas em assinatura de documentos", "Quantidade de falhas ocorridas durante a assinatura de documentos XML", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Falhas na transmissão de documentos", "Quantidade de falhas ocorridas durante a transmissão de documentos para o SEFAZ", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Requisições ativas", "Quantidade de requisições ativas ao serviço", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Duração de assinatura de documentos", "Duração de tempo em milisegundos que o serviço leva para assinar um documento XML", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Duração do envio de documentos excluindo preparação", "Duração de tempo em milisegundos que o serviço leva para transmitir um documento até o SEFAZ. Este contador considera apenas a requisição e resposta. Ele é útil para medir a performance da conectividade de internet entre o serviço e a SEFAZ", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Duração do envio de documentos incluindo preparação", "Duração de tempo que o serviço leva para transmitir um documento até o SEFAZ, desde sua preparação (estabelecimento de conexão segura) até a resposta da requisição. Este contador mede todo o processo de transamissão", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Documentos por lote", "Quantidade de documentos XML processados por lote", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Documentos processados por lote", "Quantidade de documentos XML processados com sucesso em um lote de documentos", PerformanceCounterType.NumberOfItems64));
                counterDataCollection.Add(createCounterData("Quantidade de lotes em processamento", "Quantidade de lotes de documentos XML em processamento", PerformanceCounterType.NumberOfItems64));
                
                //cria a coleção de categorias
                PerformanceCounterCategory.Create(perfCounterCategory, "Contadores de performance para o DocFiscalServices", PerformanceCounterCategoryType.SingleInstance, counterDataCollection);

                //imprime uma mensagem
                STDout.WriteMessage("Os contadores de performance foram registrados com sucesso");
            }
            catch (Exception excep)
            {
                // A failure is only a warning. Registration usually needs administrator rights,
                // and the console keeps running without counters.
                STDout.WriteMessage("Falha na criação dos contadores de performance: " + excep.Message, MessageTypes.Warning);               
            }
        }


        /// <summary>
        /// Cria um registro de dados do contador
        /// </summary>
        /// <param name="name"></param>
        /// <param name="help"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private CounterCreationData createCounterData(string name, string help, PerformanceCounterType type = PerformanceCounterType.NumberOfItems64)
        {
            // Every counter here is a NumberOfItems64, a raw value set by the service, so
            // durations are also stored as plain numbers.
            return new CounterCreationData()
            {
                CounterName = name,
                CounterHelp = help,
                CounterType = type
            };
        }


        /// <summary>
        /// Inicia os serviços internos da aplicação
        /// </summary>
        private void StartApplication()
        {
            //inicia / ouve as requisições
            StartListener();

            //inicia o vigia de processos
            StartGuardian();

            //prepara os certificados digitais
            if (!ConfigurationManager.isUpdateMode)
            {                
                // In update mode, certificates are not opened. The listener, guardian, directories
                // and plugins still start.
                PrepareCertificates();
            }

            //certifica-se da existencia dos diretórios do sistema
            ensureSystemDirectories();

            //carrega os plugins fora do processo UI, logo em seguida o processo principal
            LoadPlugins();
        }


        /// <summary>
        /// This loads plugin metadata in the background and then rebuilds the Complementos menu on
        /// the UI thread.
        /// </summary>
        private void LoadPlugins()
        {
            // Exceptions are caught inside the delegate because an exception on a BeginInvoke
            // thread would never be seen by the caller.
            gpd gpdDelegate = new gpd(() =>
                {
                    try
                    {
                        PluginServices.LoadPluginData();
                        UpdatePluginsMenu();
                    }
                    catch(Exception exp1)
                    {
                        STDout.WriteMessage("Erro carregando plugins: " + exp1, MessageTypes.Critical);
                    }
                });

            // BeginInvoke runs the loader on a thread-pool thread. Its result is never collected,
            // so errors are reported only through the catch block inside the lambda.
            gpdDelegate.BeginInvoke(null, null);
        }


        /// <summary>
        /// This rebuilds the plugin entries in the Complementos menu. It can be called from any
        /// thread; the work is sent to the UI dispatcher when needed.
        /// </summary>
        internal void UpdatePluginsMenu()
        {
            Action action = new Action(() =>
                {
                    //esvazia os itens do menu
                    bool emptyingItems = true;
                    while (emptyingItems)
                    {
                        // Only the plugin entries carry a Tag, and they are always inserted at the
                        // top, so removing from index 0 until an untagged item appears clears the
                        // previous plugin list and leaves the fixed items in place. The loop
                        // depends on the first fixed item having a null Tag; if an item with a Tag
                        // is ever added to the fixed part of the XAML, it would be removed too.
                        if (((MenuItem)NoCompMenu.Items[0]).Tag != null)
                        {
                            NoCompMenu.Items.RemoveAt(0);
                        }
                        else
                        {
                            emptyingItems = false;
                        }
                    }

                    //caso hajam plugins, liste-os no menu
                    if (PluginServices.PluginData != null && PluginServices.PluginData.Count > 0)
                    {
                        //esconde o menu
                        notcompinstmenuitem.Visibility = System.Windows.Visibility.Hidden;

                        foreach (PluginData p in PluginServices.PluginData)
                        {
                            MenuItem newItem = new MenuItem();
                            newItem.Header = p.PluginName;
                            newItem.ToolTip = p.PluginDescription;
                            newItem.Tag = p.EntryPoint;
                         
                            newItem.Click += new RoutedEventHandler(newItem_Click);

                            // Each plugin is inserted at index 0, so the menu lists plugins in
                            // reverse order of PluginData. For example, A, B, C are shown as C, B,
                            // A, above the fixed items.
                            NoCompMenu.Items.Insert(0, newItem);
                        }
                    }
                    else
                    {
                        notcompinstmenuitem.Visibility = System.Windows.Visibility.Visible;    
                    }
            });

            //verifica se a thread do sistema (a dispatcher da janela) tem acesso a essa thread do sistema operacional
            Dispatcher dispatcher = this.outputT.Dispatcher;

            //verifica se pode acessar diretamente a thread da janela, caso não possa, envia um objeto de invokação para a janela executar esta invokação na thread de contexto do usuário
            if (!dispatcher.CheckAccess())
            {
                // Invoke blocks the plugin-loading worker thread until the menu has been rebuilt
                // on the UI thread.
                dispatcher.Invoke(action);
            }
            else
            {
                action();
            }

        }


        /// <summary>
        /// Abre uma janela de complemento
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void newItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Tag holds the plugin entry point. Only .exe entry points are launched as a
                // separate process.
                string exec = ((MenuItem)sender).Tag.ToString();
                if (Path.GetExtension(exec).ToLower() == ".exe")
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = exec;
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show("não implementado");
                }
            }
            catch (Exception exp1)
            {
                MessageBox.Show(this, "Erro carregando o complemento: " + exp1.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                // The error is shown to the user and then rethrown, so it still reaches the
                // dispatcher as an unhandled exception.
                throw;
            }
        }


        /// <summary>
        /// carrega as configurações
        /// </summary>
        private void loadConfiguration()
        {
            // This callback runs only when the configuration file cannot be read. The program then
            // keeps running with default settings.
            ConfigurationManager.loadConfiguration(delegate(Exception ex)
            {
                //escreve na console, de toda forma
                WriteMessageToConsoleOutput("Ocorreu um erro lendo arquivo de configurações. O programa será iniciado com as configurações de fábrica. \nDetalhes do erro: " + ex, "Red");

                if (MessageBox.Show("Não foi possível ler o arquivo de configurações do programa. Isto geralmente ocorre quando o arquivo está corrompido. A aplicação será aberta com as configurações de fábrica. Você pode alterá-las na janela de configurações do sistema.\n\nDeseja abrir a janela de configurações agora?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    new ConfigWindow() { isFirsTime = true }.ShowDialog();
                }

            });

            //caso seja definido que deve detectar o IP automaticamente...
            if (DataSources.ConfigDataSource.getPropertyValue("AutoDetectIP") != "false")
            {
                // Auto-detection is on unless the value is exactly "false". The detected address
                // replaces the saved server address and is written back at every start.
                DataSources.ConfigDataSource.setPropertyValue("EnderecoServidor", WindowsApp.Utils.detectIPAddress());

                ConfigurationManager.SaveConfig();
            }

        }

        /// <summary>
        /// verifica se os diretórios do programa estão criados
        /// </summary>
        private void ensureSystemDirectories()
        {
            try
            {
                string updateDirPath = ConfigurationManager.getUpdatesDirectory();
                string bkpDirPath = ConfigurationManager.getBKPDirectory();
                string plugsDirPath = ConfigurationManager.getPluginsDirectory();
                

                if(!Directory.Exists(updateDirPath))
                {
                    Directory.CreateDirectory(updateDirPath);
                }

                if (!Directory.Exists(bkpDirPath))
                {
                    Directory.CreateDirectory(bkpDirPath);
                }

                if (!Directory.Exists(plugsDirPath))
                {
                    Directory.CreateDirectory(plugsDirPath);
                }

            }
            catch (Exception exp)
            {
                STDout.WriteMessage("Falha na verificação dos diretórios do sistema. A ausência do diretório ou a falta de permissão de leitura/escrita pode afetar o funcionamento de algumas funcionalidades do sistema. Foi encontrado o seguinte erro na tentativa de assegurar sua existência: " + exp.Message, MessageTypes.Warning);
            }
        }



        /// <summary>
        /// inicia o listener em background
        /// </summary>
        private void StartListener()
        {
            // The listener starts on a thread-pool thread so the window is not blocked. Errors
            // from launch, including an invalid port, are not reported back here.
            gpd gpdDelegate = new gpd(startService);

            //este delegate faz um begininvoke
            gpdDelegate.BeginInvoke(null, null);
        }

        /// <summary>
        /// Inicia o guardião de processos em background
        /// </summary>
        private void StartGuardian()
        {
            gpd gpdDelegate = new gpd(startGuardianProccess);

            //este delegate faz um begininvoke
            gpdDelegate.BeginInvoke(null, null);
        }

        /// <summary>
        /// Força a abertura dos certificados.
        /// </summary>
        private void PrepareCertificates()
        {
            gpd gpdDelegate = new gpd(loadCertificates);

            //este delegate faz um begininvoke
            gpdDelegate.BeginInvoke(null, null);
        }

        /// <summary>
        /// Inicia o serviço principal
        /// </summary>
        private void startService()
        {
            // The port must be a valid integer string. If it is not, int.Parse throws on this
            // background thread.
            NFeServices.Application.Service.launch(DataSources.ConfigDataSource.getPropertyValue("EnderecoServidor"), int.Parse(DataSources.ConfigDataSource.getPropertyValue("PortaServidor")));
        }

        /// <summary>
        /// iniciar o guardiao de processos
        /// </summary>
        private void startGuardianProccess()
        {
            ProccessGuardManager.StartGuardian();
        }



        /// <summary>
        /// força o carregamento dos certificados digitais
        /// </summary>
        private void loadCertificates()
        {
            try
            {
                // Certificates are loaded automatically unless the setting is exactly "false".
                if (DataSources.ConfigDataSource.getPropertyValue("AutomaticLoadCertificates") != "false")
                {
                    STDout.WriteMessage("abrindo certificados digitais");
                    //pega os certificados
                    X509Certificate2Collection certColl = CertificateHandlingManager.getPersonalCertificateList(false);

                    //testa se algum certificado foi encontrado
                    if (certColl == null || certColl.Count == 0)
                    {
                        STDout.WriteMessage("não foi encontrado nenhum certificado digital registrado nesta estação", MessageTypes.Warning);
                    }
                    else
                    {
                        outputCertificateList(certColl);

                        //segue para a abertura dos certificados
                        loadFoundCertificates(certColl);
                    }
                }
            }
            catch (Exception exp)
            {
                STDout.WriteMessage("Não foi possível carregar a lista de certificados pois ocorreu o seguinte erro: " + exp.Message, MessageTypes.Warning);
                STDout.WriteMessage("Você pode tentar abrir os certificados manualmente através da lista de certificados (acessível pela opção de menu \"Certificados digitais...\")", MessageTypes.Warning);
            }
        }


        /// <summary>
        /// carrega os certificados achados
        /// </summary>
        /// <param name="certColl"></param>
        private void loadFoundCertificates(X509Certificate2Collection certColl)
        {
            foreach (X509Certificate2 cert in certColl)
            {
                // Every certificate found is opened in turn. A failure on one certificate goes to
                // the catch in loadCertificates, and the remaining certificates are skipped.
                CertificateHandlingManager.OpenCertificate(cert);
            }
        }


        /// <summary>
        /// imprime os certificados na lista
        /// </summary>
        /// <param name="certColl"></param>
        private static void outputCertificateList(X509Certificate2Collection certColl)
        {
            STDout.WriteMessage("foram encontrados os seguintes certificados:");
            foreach (X509Certificate2 cert in certColl)
            {
                string certName;

                // The subject is used when there is no friendly name, or when the friendly name is
                // only whitespace.
                if (cert.FriendlyName != null && cert.FriendlyName.Trim() != "")
                {
                    certName = cert.FriendlyName;
                }
                else
                {
                    certName = cert.Subject;
                }


                STDout.WriteMessage(certName);
            }
        }

        /// <summary>
        /// cria e configura o notify icon
        /// </summary>
        private void PrepareNotifyWindow()
        {
            fwindow = new fastAccessWindow();
            fwindow.mainWindow = this;

            //evento que esconde a window rapida caso a mesma perca o foco
            fwindow.Deactivated += (e, f) =>
                {
                    fwindow.Hide();
                };

            //cria noticon
            m_notifyIcon = new System.Windows.Forms.NotifyIcon();
            m_notifyIcon.BalloonTipText = "Sua aplicação continua em execução aqui na barra de tarefas. Sempre que precisar acessá-la, clique sobre este ícone";
            m_notifyIcon.BalloonTipTitle = "DocFiscal Service";
            m_notifyIcon.Text = "DocFiscal Service Console";
            // The icon file is looked up next to the running executable, not in the current
            // directory. If the file is missing, this throws from the constructor.
            m_notifyIcon.Icon = new System.Drawing.Icon(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "tasktimer.ico"));

            //evento de click no notifyicon
            m_notifyIcon.Click += new EventHandler(m_notifyIcon_Click);
        }


        /// <summary>
        /// evento de click no notify icon
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_notifyIcon_Click(object sender, EventArgs e)
        {
            //trata o click na barra de tarefas, esconde ou mostra a janela windowfast
            showFastAccessWindow();
        }

        internal void showFastAccessWindow()
        {
            // This places the quick-access panel in the bottom-right corner of the primary screen,
            // 5 units in from the right edge and 25 up from the bottom edge to clear the taskbar.
            // For example, on a 1920×1080 screen a 200×300 panel is placed at Left 1715, Top 755.
            fwindow.Left = SystemParameters.PrimaryScreenWidth - (fwindow.Width + 5);
            fwindow.Top = SystemParameters.PrimaryScreenHeight - (fwindow.Height + 25);
            fwindow.Show();
            fwindow.Activate();

            // This brings the main window back from minimized to the last non-minimized state
            // recorded by Window_StateChanged.
            this.WindowState = m_storedWindowState;
        }

        /// <summary>
        /// Esconde a janela ao minimizar ou grava o estado normal da janela
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // When minimized, the window goes to the tray instead of staying on the taskbar. Any
            // other state is recorded as Normal, so a maximized window is restored as Normal.
            if (WindowState == WindowState.Minimized)
            {
                //esconde a janela
                this.Hide();

                if (m_notifyIcon != null)
                {
                    //dispara o aviso da bandeja
                    m_notifyIcon.ShowBalloonTip(2000);
                }
        
            }
            else
            {
                //caso seja alterado o windowstate, grava o estado normal
                m_storedWindowState = WindowState.Normal;
            }
        }


        /// <summary>
        /// cancela o fechamento da janela e apenas esconde a mesma caso o campo estado
        /// seja definido de outra forma que não Exit.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //se o estado diz para encerrar a aplicacao, feche a janela normalmente.
            //caso contrário, cancele o fechamento e esconda a janela
            if (!isExiting)
            {
                //esconde a janela
                this.Hide();


                //exibe a notificação da bandeja
                if (m_notifyIcon != null && !isBaloonDisplayed)
                {
                    //dispara o aviso da bandeja
                    m_notifyIcon.ShowBalloonTip(2000);
                    // The balloon is shown only the first time the window is closed. Minimizing
                    // shows it every time, because that path never sets this flag.
                    isBaloonDisplayed = true;
                }

                //cancela o fechamento
                e.Cancel = true;
            }

        }


        /// <summary>
        /// Evento de ShowHide da janela. Atualiza o ícone da bandeja e o registro de mensagens.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //chama o check 
            CheckTrayIcon();
        }


        /// <summary>
        /// Checa o estado do icone da bandeja para ver se o mesmo deve ficar visível ou não.
        /// </summary>
        private void CheckTrayIcon()
        {
            // The tray icon is shown only while the window is hidden, so exactly one of the two is
            // visible at any time.
            this.ShowTrayIcon(!IsVisible);

            //desliga o evento de mensagens enquanto a janela estiver escondida
            if (this.IsVisible)
            {
                // The flag keeps the handler from being added twice. Without it, every hide/show
                // cycle would add another subscription and each message would then be written more
                // than once.
                if (outputEventDetached)
                {
                    outputEventDetached = false;
                    STDout.onWriteMessage += new STDout.onWriteMessageHandler(STDout_onWriteMessage);
                }
            }
            else
            {
                outputEventDetached = true;
                // Removing a new delegate works because delegate equality compares the target and
                // the method, so this takes away the subscription added earlier. While hidden, the
                // window ignores all messages, whatever the RegistrarSomenteQuandoAberto setting
                // is.
                STDout.onWriteMessage -= new STDout.onWriteMessageHandler(STDout_onWriteMessage);
            }
        }

        /// <summary>
        /// Mostra ou esconde o ícone da bandeja
        /// </summary>
        /// <param name="show"></param>
        private void ShowTrayIcon(bool show)
        {
            if (m_notifyIcon != null)
            {
                m_notifyIcon.Visible = show;
            }
        }


        /// <summary>
        /// destroi o icone do systray
        /// </summary>
        internal void DisposeIcon()
        {
            // After disposal the field is set to null. The null checks in the other handlers then
            // become no-ops during shutdown.
            m_notifyIcon.Dispose();
            m_notifyIcon = null;
        }


        /// <summary>
        /// evento disparado quando o serviço escreve uma informação
        /// </summary>
        /// <param name="message"></param>
        private void STDout_onWriteMessage(string message, MessageTypes messageType = MessageTypes.Information, object additionalData = null, string valueToOvewriteDefaultColor = null, bool emphasized = false)
        {
            // A message equal to this exact marker is a control signal, not log text. It clears
            // the log and is never written out itself.
            if (message == "{937711F2-A133-4E09-A65B-9813CE15C87D}")
            {
                //limpa a janela do output de forma forçada e sai do metodo.
                Action regAction = new Action(() =>
                {

                    //remove binding
                    STDout.onWriteMessage -= new STDout.onWriteMessageHandler(STDout_onWriteMessage);

                    //limpa os blocos
                    this.outputT.Document.Blocks.Clear();

                    //regenera o documento
                    this.outputT.Document = new FlowDocument();

                    //imprime no meio do documento a informação que o sinal foi recebido
                    WriteMessageToConsoleOutput("Foi enviado um evento de cleanup pelo cliente\n", "Red", emphasized);

                    //religa o binding, para as mensagens seguintes, se a janela não o desligou ao esconder-se
                    if (!outputEventDetached)
                        STDout.onWriteMessage += new STDout.onWriteMessageHandler(STDout_onWriteMessage);

                    //força o GC
                    GC.Collect();
                    // This runs a full collection, waits for finalizers, then collects again.
                    // Objects that were only reachable from the discarded document, and were held
                    // by finalizers, are released in the second pass.
                    GC.WaitForPendingFinalizers();
                    GC.Collect(2, GCCollectionMode.Forced);
                });

                //verifica se a thread do sistema (a dispatcher da janela) tem acesso a essa thread do sistema operacional
                Dispatcher dispatcher = this.outputT.Dispatcher;

                //verifica se pode acessar diretamente a thread da janela, caso não possa, envia um objeto de invokação para a janela executar esta invokação na thread de contexto do usuário
                if (!dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(regAction);
                }
                else
                {
                    regAction();
                }

                return;
            }

            //check se pode escrever a mensagem
            bool canWriteMessage = false;
            string messageColor = "Black";

            // Both the visibility and the colour of each message type are read from configuration
            // keys made from the enum name. For example, Warning uses "Warningm" for the on/off
            // flag and "Warningmc" for the colour. Only the exact text "true" enables a type.
            resolveOutputMessage(out canWriteMessage, out  messageColor, messageType);

            //SE PODE MESMO ESCREVER...
            if (canWriteMessage)
            {
                //checha se deve escrever apenas quando a janela estiver aberta
                bool canWriteOnClosedWindow = DataSources.ConfigDataSource.getPropertyValue("RegistrarSomenteQuandoAberto") == "false";

                //checha se a janela está aberta ou não e se pode ou não escrever na janela fechada
                if (canWriteOnClosedWindow || this.Visibility == Visibility.Visible)
                {
                    // A colour passed by the caller takes priority over the colour configured for
                    // the message type.
                    if (valueToOvewriteDefaultColor != null)
                    {
                        messageColor = valueToOvewriteDefaultColor;
                    }

                    //imprime um texto na janela
                    WriteMessageToConsoleOutput(message, messageColor, emphasized);
                }
            }
        }
        

        /// <summary>
        /// Escreve uma mensagem no output da tela
        /// </summary>
        /// <param name="message"></param>
        /// <param name="messageColor"></param>
        private void WriteMessageToConsoleOutput(string message, string messageColor, bool emphasized = false)
        {
            //formata a mensagem
            string msg = String.Format("{0:HH:mm:ss}\t{1}\n", DateTime.Now, message);

            Action action = new Action(() =>
                {
                     //appenda a resposta na janela
                    this.outputT.AppendText(msg, messageColor, emphasized);

                    //caso a janela tenha mais de 3000 itens internos, remova o primeiro
                    if (this.outputT.Document.Blocks.Count > 3000)
                    {
                        // This keeps the log at no more than 3000 blocks by dropping the oldest
                        // one each time the limit is passed, so memory stays bounded over a long
                        // run. For example, the 3001st append removes the first block.
                        this.outputT.Document.Blocks.Remove(this.outputT.Document.Blocks.First());
                    }

                    //caso configurado, auto-scrola a janela
                    if (this.autoScrollCheckbox.IsChecked.Value)
                    {
                        // Auto-scroll is read on every append, so unticking the box stops the view
                        // from jumping and lets the user read older lines.
                        this.outputT.ScrollToEnd();
                    }
                });


            //verifica se a thread do sistema (a dispatcher da janela) tem acesso a essa thread do sistema operacional
            Dispatcher dispatcher = this.outputT.Dispatcher;

            //verifica se pode acessar diretamente a thread da janela, caso não possa, envia um objeto de invokação para a janela executar esta invokação na thread de contexto do usuário
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }


        /// <summary>
        /// checa se determinado tipo de mensagem está habilitada para ser escrita em console e obtém sua cor.
        /// </summary>
        /// <param name="canWriteMessage"></param>
        /// <param name="messageColor"></param>
        /// <param name="messageType"></param>
        private void resolveOutputMessage(out bool canWriteMessage, out string messageColor, MessageTypes messageType)
        {
            // This compares the enum name with a suffix appended; see the example where the result
            // is used above.
            canWriteMessage = DataSources.ConfigDataSource.getPropertyValue(messageType.ToString() + "m") == "true";
            messageColor = DataSources.ConfigDataSource.getPropertyValue(messageType.ToString() + "mc");
        }
        
        //esconde a janela
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        //abre a janela de configuração
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            ConfigWindow w = new ConfigWindow();
            w.Owner = this;
            w.ShowDialog();
        }


        //força reiníciar serviço.
        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            // The address and port are read again here, so a restart picks up any changes made in
            // the configuration window.
            NFeServices.Application.Service.restartService(DataSources.ConfigDataSource.getPropertyValue("EnderecoServidor"), int.Parse(DataSources.ConfigDataSource.getPropertyValue("PortaServidor")));
        }

        //certificados
        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            CertificateListWindow clw = new CertificateListWindow();
            clw.Owner = this;
            clw.ShowDialog();
        }

        //clean messages
        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            // This clears the displayed log only. Messages that were never written because the
            // window was hidden or filtered are not affected.
            if (MessageBox.Show("Deseja realmente limpar as mensagens?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this.outputT.Document.Blocks.Clear();
            }
        }

        //salvar as informações
        private void MenuItem_Click_5(object sender, RoutedEventArgs e)
        {
            try
            {
                //configura o SaveFileDialog
                System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
                sfd.AddExtension = true;
                sfd.Title = "Salvar";
                sfd.ValidateNames = true;
                sfd.DefaultExt = "txt";
                sfd.Filter = "Arquivos de texto|*.txt|Rich Text Format|*.rtf|Arquivos XML|*.xml";

                //verifica o resultado da caixa de mensagens
                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    //recupera a extensão
                    string fileExt = new FileInfo(sfd.FileName).Extension;

                    //grava o arquivo procurando pela extensão.
                    using (FileStream f = new FileStream(sfd.FileName, FileMode.Create))
                    {
                        // The range covers the whole document, so the save includes every block
                        // still held, up to the 3000-block limit.
                        TextRange range = new TextRange(this.outputT.Document.ContentStart, this.outputT.Document.ContentEnd);

                        // The format is chosen from the exact extension, compared
                        // case-sensitively. For example, ".XML" falls through and is saved as
                        // plain text.
                        if (fileExt == ".xml")
                        {
                            range.Save(f, DataFormats.Xaml);    
                        }
                        else if (fileExt == ".rtf")
                        {
                            range.Save(f, DataFormats.Rtf);                            
                        }
                        else
                        {
                            range.Save(f, DataFormats.Text);
                        }

                        //fecha o stream de gravacacao
                        f.Close();
                    }
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show("Erro salvando o arquivo: " + exp.Message);
            }
        }

        /// <summary>   
        /// Abre a janela de atualizacoes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_Click_6(object sender, RoutedEventArgs e)
        {
            new UpdateWindow(){Owner = this}.ShowDialog();
        }

        private void MenuItem_Click_7(object sender, RoutedEventArgs e)
        {
            new PluginsManagerWindow() { Owner = this }.ShowDialog();
        }

        private void MenuItem_Click_8(object sender, RoutedEventArgs e)
        {
            new ProxyModeWindow() { Owner = this }.ShowDialog();
        }

    }
}
